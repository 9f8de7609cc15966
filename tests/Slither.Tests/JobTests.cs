/*
 * Drives the running game through each job a player or editor performs, one xUnit fact per job.
 * Input reaches the game as xdotool commands on the real pointer and keys, and WaitFor polls the
 * game's state until the expected change appears. Direct checks and state changes are wrapped in
 * On. Tests that leave the menu end with BackToMenu, most of them in finally blocks, so the next
 * fact starts from the main menu. Pixel positions follow game coordinates as pixel = 40 + 18 ×
 * game unit, and rendered frames are read as rows 800 pixels wide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Slither;
using Xunit;
using static GameThread;
using State = Slither.SlitherGame.GameState;

/// <summary>One test a job of ../shared/JOBS.md, through the game's own classes.</summary>
public class JobTests
{
    [Fact]
    public void J1_StartLoadsContentAndLevelOneAndShowsTheMenu()
    {
        // Checks the content and the list of levels once the game is running, and that Level1's
        // two pucks are loaded.
        On(() =>
        {
            Assert.Equal(State.MainMenu, TheGame.State);
            Assert.NotNull(SlitherGame.Font);
            Assert.NotNull(SlitherGame.BiteSound);
            Assert.NotNull(TheGame.Music);
            Assert.NotNull(Trail.TrailEffect);
            Assert.Equal(new[] { "Level1", "Level2" }, TheGame.Levels);
            Assert.Equal(2, TheGame.Pucks.Count);
        });

        // Hovering over the Play button sets MouseOverPlay but not the How To Play flag, and
        // moving away clears it again.
        Xdotool("mousemove 400 580");
        WaitFor(() => TheGame.MouseOverPlay && !TheGame.MouseOverHTP, "the Play button to grow");
        Xdotool("mousemove 100 100");
        WaitFor(() => !TheGame.MouseOverPlay, "the Play button to shrink");
    }

    [Fact]
    public void J2_HowToPlayWalksTwoPagesBackToTheMenu()
    {
        // Each click passes through a Leaving state before the next page shows, and the second
        // page returns to the menu rather than starting play.
        Xdotool("mousemove 400 660");
        Click(1, State.LeavingMenu);
        WaitFor(() => TheGame.State == State.HowToPlay1, "page 1");
        Click(1, State.LeavingHTP1);
        WaitFor(() => TheGame.State == State.HowToPlay2, "page 2");
        Click(1, State.LeavingHTP2);
        WaitFor(() => TheGame.State == State.MainMenu, "the menu");
        // Walking the pages must not leave the game in the tutorial.
        Assert.False(On(() => TheGame.InTutorial));
    }

    [Fact]
    public void J3_PlayPlacesTheStartSteersAndFlipsTheAlignment()
    {
        try
        {
            Xdotool("mousemove 400 580");
            Click(1, State.LeavingMenu);
            WaitFor(() => TheGame.State == State.Playing, "play");
            Assert.Equal(MediaState.Playing, MediaPlayer.State);

            // The start is placed where the button goes down (game (15, 25) is pixel (310, 490)),
            // once the snake has seen the button up.
            WaitFor(() => !TheGame.TheSnake.PrevMouseState, "the button up");
            // By the mapping, 310 = 40 + 18 × 15 and 490 = 40 + 18 × 25, which gives the asserted
            // start (15, 25).
            Xdotool("mousemove 310 490 mousedown 1");
            WaitFor(() => TheGame.TheSnake.HasStarted, "the start");
            Assert.Equal(new Vector2(15, 25), On(() => TheGame.TheSnake.StartPos));

            // Under Xvfb the pointer's moves reach SDL while a button is held only with the
            // next button event: a middle click carries the move.
            Xdotool("mousemove 510 490 click 2");
            // The pointer moved to x = 510 lies to the right of the start, so the snake heads
            // along +X and its trail begins filling segments.
            WaitFor(() => TheGame.TheSnake.Distance > 3, "the snake to move off");
            On(() =>
            {
                Snake snake = TheGame.TheSnake;
                Assert.True(snake.Direction.X > 0.9f);
                Assert.True(snake.Tail.CurrentSegment > 0);
                Assert.True(snake.Alignment);
            });

            // Holding the right button flips the alignment, which the snake's own alignment check
            // then reports as false.
            Xdotool("mousedown 3");
            WaitFor(() => !TheGame.TheSnake.Alignment, "the alignment to flip");
        }
        finally
        {
            // Restores the menu even if a wait times out, so a failure does not carry over into
            // later facts.
            BackToMenu();
        }
    }

    [Fact]
    public void J4_ALoopClosedAtItsStartScoresThePucksInside()
    {
        On(() =>
        {
            // Clockwise on screen round the good puck at (15, 20), the bad one at (25, 20)
            // outside, then out of the loop across its first stretch just by the start.
            Snake snake = Place(new Vector2(13, 24), -Vector2.UnitX);
            // A snake with no trail behind it cannot have closed a loop.
            Assert.False(snake.CheckForClosed());
            Drive(snake, new Vector2(10, 24), new Vector2(10, 16), new Vector2(20, 16), new Vector2(20, 21), new Vector2(11.8f, 21));
            Assert.False(snake.CheckForClosed());
            // This last leg runs back across the first stretch near (13, 24) to (10, 24), which
            // closes the loop.
            Drive(snake, new Vector2(11.8f, 25.2f));
            Assert.True(snake.CheckForClosed());

            // One good puck inside scores a raw 1000; at time 20 the time factor is 1.8, so the
            // final score is 1800.
            Assert.Equal(1000, TheGame.Judger.ScoreLevel(20));
            Assert.Equal(1800, TheGame.Judger.FinalScore);
            Judge2.ScoreHelperPuck scored = TheGame.Judger.ScoreRegionList.SelectMany(r => r.ScoredPucks).Single();
            Assert.Same(TheGame.Pucks[0], scored.Puck);

            // The good side is shaded GoodColor, game (12, 18) at pixel (256, 364).
            Color[] shading = Render(TheGame.Judger.Draw);
            // Index is row × 800 + column. Game (12, 18) lies inside the loop on the good side.
            Assert.Equal(Judge2.GoodColor, shading[364 * 800 + 256]);
            Assert.Equal(Color.Transparent, shading[580 * 800 + 580]);

            // With the alignment flipped, the same enclosed good puck counts against the player.
            snake.Alignment = false;
            Assert.Equal(-1000, TheGame.Judger.ScoreLevel(20));

            // Two stretches 0.3 apart crossed by one later segment: each crossing is met twice,
            // the second time in the order met along that segment.
            snake = Place(new Vector2(5, 20), Vector2.UnitX);
            // The last leg, x = 10 from y 21.7 down to 18, crosses the stretches at y 20.3 and y
            // 20 in that order.
            Drive(snake, new Vector2(15, 20), new Vector2(15, 20.3f), new Vector2(7, 20.3f), new Vector2(7, 21.7f), new Vector2(10, 21.7f), new Vector2(10, 18));
            Trail tail = snake.Tail;
            var crossings = new List<Judge2.Intersection>();
            var order = new List<int>();
            TheGame.Judger.FindAllIntersections(ref tail, ref crossings, ref order);
            Assert.Equal(crossings[0].segment2, crossings[1].segment2);
            // The first crossing is met as 0 then 1 along the earlier stretches, and the second
            // time reversed, in the order met along the crossing segment.
            Assert.Equal(new[] { 0, 1, 1, 0 }, order);
        });
        BackToMenu();
    }

    [Fact]
    public void J5_AfterTheScoreClicksGoOnRetryOrReturnToTheMenu()
    {
        try
        {
            Xdotool("mousemove 400 400");
            // Clearing PreviousMouseState makes the next button press count as a fresh click on
            // the score screen.
            On(() => { TheGame.PreviousMouseState = false; TheGame.State = State.ScoreWait; });
            Click(1, State.LeavingScore);
            WaitFor(() => TheGame.State == State.Playing, "the next level");
            Assert.Equal(1, On(() => TheGame.CurrentLevel));
            // A left click moves on to Level2, which holds five pucks.
            Assert.Equal(5, On(() => TheGame.Pucks.Count));

            On(() => TheGame.State = State.ScoreWait);
            // A right click retries, so the level index stays at 1.
            Click(3, State.LeavingScore);
            WaitFor(() => TheGame.State == State.Playing, "the retry");
            Assert.Equal(1, On(() => TheGame.CurrentLevel));

            // Leaving the score on the last level with no retry goes back to the menu instead of
            // to a further level.
            On(() => { TheGame.Retry = false; TheGame.State = State.LeavingScore; });
            WaitFor(() => TheGame.State == State.MainMenu, "the menu after the last level");
        }
        finally
        {
            BackToMenu();
        }
    }

    [Fact]
    public void J6_LevelsSetTheStageThePucksTheSnakeAndTheTrail()
    {
        string compact = "Content/Levels/Compact.xml";
        On(() =>
        {
            // The files' dots are read as dots under a comma-decimal culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE a comma is the decimal separator, so values like 1.5 in the files only
            // come out right if parsing ignores the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Effect effect = Trail.TrailEffect;
            try
            {
                // Level1 sets the stage, the snake's speed and turning, the tile length and two
                // pucks, one of each alignment.
                TheGame.LoadLevel("Level1");
                Assert.Equal(40, SlitherGame.StageWidth);
                Assert.Equal(12, TheGame.TheSnake.MinSpeed);
                Assert.Equal(2, TheGame.TheSnake.MinTurnRadius);
                Assert.Equal(10, Trail.TileLength);
                Assert.Equal(new[] { true, false }, TheGame.Pucks.Select(p => p.Alignment));
                Assert.Equal(new Vector2(25, 20), TheGame.Pucks[1].Position);
                Assert.Equal(1.5f, TheGame.Pucks[1].Radius);

                TheGame.LoadLevel("Level2");
                Assert.Equal(5, TheGame.Pucks.Count);
                Assert.Equal(3, TheGame.Pucks.Count(p => p.Alignment));
                Assert.Equal(new Vector2(20, 20), TheGame.Pucks[0].Position);
                // All of Level2's pucks lie within 15 units of the centre and have radii between
                // 0.9 and 1.5.
                Assert.All(TheGame.Pucks, p => Assert.InRange(Vector2.Distance(p.Position, new Vector2(20, 20)), 0, 15));
                Assert.All(TheGame.Pucks, p => Assert.InRange(p.Radius, 0.9f, 1.5f));

                // A level file with no whitespace between its elements loses none of them.
                XDocument level = XDocument.Load("Content/Levels/Level1.xml");
                level.Root.SetElementValue("Height", 30);
                level.Root.SetElementValue("MaxSpeed", 30);
                level.Save(compact, SaveOptions.DisableFormatting);
                // Clearing both shows that LoadLevel loads them again, and that the trail effect
                // it gets back is the same object as before.
                Puck.BadTexture = null;
                Trail.TrailEffect = null;
                TheGame.LoadLevel("Compact");
                Assert.Equal(30, SlitherGame.StageHeight);
                Assert.Equal(30, TheGame.TheSnake.MaxSpeed);
                Assert.NotNull(Puck.BadTexture);
                Assert.Same(effect, Trail.TrailEffect);
            }
            finally
            {
                // The culture and effect are restored and the temporary file is removed whatever
                // fails, because both are shared with later facts.
                CultureInfo.CurrentCulture = culture;
                Trail.TrailEffect = effect;
                File.Delete(compact);
            }
        });
        BackToMenu();
    }

    [Fact]
    public void J7_TheEditorAddsAPuckSavesTheLevelForATestPlayAndEscapesToPlay()
    {
        string copy = "Content/Levels/EditorCopy.xml";
        File.Copy("Content/Levels/Level1.xml", copy, true);
        try
        {
            On(() =>
            {
                // The copy is added as a third level, index 2, so the editor saves to
                // EditorCopy.xml and not to a shipped level.
                TheGame.Levels.Add("EditorCopy");
                TheGame.CurrentLevel = 2;
                TheGame.LoadLevel("EditorCopy");
                TheGame.TheSnake.MinSpeed = 15;
                Trail.TileLength = 12.5f;
                TheGame.State = State.Playing;
            });
            // Home, held down while playing, opens the editor; the key is released only after the
            // change so it is seen as held.
            Xdotool("mousemove 100 100 keydown Home");
            WaitFor(() => TheGame.State == State.Editor, "the editor");
            Xdotool("keyup Home");

            // A left click adds a good puck that follows the cursor while held.
            Xdotool("mousemove 130 130 mousedown 1");
            WaitFor(() => TheGame.Pucks.Count == 3, "the new puck");
            // The middle click carries the move while the left button is held, as in J3. Pixel
            // (220, 400) is game (10, 20).
            Xdotool("mousemove 220 400 click 2 mouseup 1");
            WaitFor(() => TheGame.Pucks[2].Position == new Vector2(10, 20), "the puck to follow");

            // End saves the level and starts a test play with the edited values kept in memory.
            Xdotool("keydown End");
            WaitFor(() => TheGame.State == State.Playing, "the test play");
            Xdotool("keyup End");
            On(() =>
            {
                Assert.True(TheGame.EditorTest);
                Assert.Equal(3, TheGame.Pucks.Count);
                Assert.Equal(15, TheGame.TheSnake.MinSpeed);
                Assert.Equal(12.5f, Trail.TileLength);
            });
            XElement saved = XDocument.Load(copy).Root;
            // The snake's MinSpeed is written as the level's Speed element.
            Assert.Equal("15", saved.Element("Speed").Value);
            Assert.Equal(3, saved.Elements("Puck").Count());

            // Escape in the editor saves and returns to play, even once the key is up.
            Xdotool("keydown Home");
            WaitFor(() => TheGame.State == State.Editor, "the editor again");
            Xdotool("keyup Home");
            On(() => TheGame.TheSnake.MinSpeed = 16);
            Xdotool("keydown Escape");
            WaitFor(() => TheGame.State != State.Editor, "leaving the editor");
            Xdotool("keyup Escape");
            // Waits 0.2 s of game time with Escape released, to check that the game stays in play
            // rather than going back to the editor or the menu.
            TimeSpan left = On(() => SlitherGame.Time.TotalGameTime);
            WaitFor(() => SlitherGame.Time.TotalGameTime > left + TimeSpan.FromSeconds(0.2), "frames with Escape up");
            Assert.Equal(State.Playing, On(() => TheGame.State));
            Assert.False(On(() => TheGame.EditorTest));
            // Escape saved the change made while in the editor.
            Assert.Equal("16", XDocument.Load(copy).Root.Element("Speed").Value);
        }
        finally
        {
            // Removed before BackToMenu so later facts see only the two shipped levels.
            On(() => TheGame.Levels.Remove("EditorCopy"));
            BackToMenu();
            File.Delete(copy);
        }
    }

    [Fact]
    public void J8_OldSnakeBitesTheFarEndOfATrail()
    {
        On(() =>
        {
            Snake snake = Place(new Vector2(5, 20), Vector2.UnitX);
            Drive(snake, new Vector2(20, 20));

            // TailEndZone 5 of TileLength 10: the trail from 5 to 10 behind the head bites.
            OldSnake old = new OldSnake();
            old.Tail = snake.Tail;
            // The head is at x = 20, so x = 10.5 is 9.5 behind it, inside the 5 to 10 band, while
            // x = 19 is only 1 behind.
            old.Position = new Vector2(10.5f, 20);
            Assert.True(old.CheckForClosed());
            old.Position = new Vector2(19, 20);
            Assert.False(old.CheckForClosed());
        });
        BackToMenu();
    }
}
