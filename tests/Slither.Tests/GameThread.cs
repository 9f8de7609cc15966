using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Slither;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// MonoGame allows one Game per process, and its OpenGL calls belong to the thread that made it:
/// one SlitherGame runs its own loop on one thread, and each test body runs there between two
/// frames, from a component's Update.
/// </summary>
public static class GameThread
{
    static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    public static readonly SlitherGame TheGame = Start();

    class Pump : GameComponent
    {
        public Pump(Game game) : base(game) { }
        public override void Update(GameTime gameTime)
        {
            while (work.TryTake(out Action action))
                action();
        }
    }

    static SlitherGame Start()
    {
        SlitherGame game = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            game = new SlitherGame();
            game.Components.Add(new Pump(game));
            ready.Set();
            game.Run();
        });
        thread.IsBackground = true;
        thread.Start();
        ready.Wait();
        return game;
    }

    /// <summary>Runs body on the game thread between two frames and returns its result.</summary>
    public static T On<T>(Func<T> body)
    {
        T result = default;
        ExceptionDispatchInfo error = null;
        var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try { result = body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "the game loop stopped");
        error?.Throw();
        return result;
    }

    public static void On(Action body) => On(() => { body(); return 0; });

    /// <summary>Lets the game's own loop run until condition holds.</summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!On(condition))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting for " + what);
            Thread.Sleep(10);
        }
    }

    /// <summary>Drives the real pointer and keyboard on the test's X display (the window sits at 0,0).</summary>
    public static void Xdotool(string args)
    {
        using (var process = Process.Start("xdotool", args))
            process.WaitForExit();
    }

    /// <summary>Holds a button down until the game's own Update reaches state, then lets it go.</summary>
    public static void Click(int button, SlitherGame.GameState state)
    {
        Xdotool("mousedown " + button);
        WaitFor(() => TheGame.State == state, state.ToString());
        Xdotool("mouseup " + button);
    }

    public static void BackToMenu()
    {
        Xdotool("mouseup 1 mouseup 2 mouseup 3 mousemove 100 100");
        On(() =>
        {
            TheGame.CurrentLevel = 0;
            TheGame.LoadLevel(TheGame.Levels[0]);
            TheGame.TheSnake.Alignment = true;
            TheGame.State = SlitherGame.GameState.MainMenu;
        });
    }

    /// <summary>The pixels that draw leaves on a clear 800 x 800 render target.</summary>
    public static Color[] Render(Action draw)
    {
        GraphicsDevice device = TheGame.GraphicsDevice;
        using (var target = new RenderTarget2D(device, 800, 800))
        {
            device.SetRenderTarget(target);
            device.Clear(Color.Transparent);
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            draw();
            device.SetRenderTarget(null);
            var pixels = new Color[800 * 800];
            target.GetData(pixels);
            return pixels;
        }
    }

    /// <summary>One 60 Hz frame of the snake's own Update, with no button held.</summary>
    public static void Step(Snake snake)
    {
        TimeSpan dt = TimeSpan.FromSeconds(1 / 60.0);
        SlitherGame.Time = new GameTime(SlitherGame.Time.TotalGameTime + dt, dt);
        snake.Update(false);
    }

    /// <summary>Places the start as a click does, after the level's own load.</summary>
    public static Snake Place(Vector2 start, Vector2 direction)
    {
        TheGame.LoadLevel(TheGame.Levels[0]);
        Snake snake = TheGame.TheSnake;
        snake.StartPos = snake.Position = start;
        snake.Direction = direction;
        snake.HasStarted = true;
        snake.Tail.SetStartingPos(snake);
        return snake;
    }

    /// <summary>Steers the snake through the waypoints by setting its heading between frames, as the mouse would.</summary>
    public static void Drive(Snake snake, params Vector2[] waypoints)
    {
        foreach (Vector2 waypoint in waypoints)
        {
            while (Vector2.Distance(snake.Position, waypoint) > snake.MinSpeed / 60f)
            {
                snake.Direction = Vector2.Normalize(waypoint - snake.Position);
                Step(snake);
            }
        }
    }
}
