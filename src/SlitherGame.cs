/*
 * Runs the whole game as one state machine over GameState: title menu, two tutorial screens,
 * fades, play, an in-game level editor and a multi-step score display. Update reads gamepad, mouse
 * and keyboard each frame and moves between states. Draw picks which layers to render from the
 * same state, and DrawScoreSim also advances the score states as its animation finishes. Setting
 * State stamps StateStartTime, and the timed transitions and animations measure from that moment.
 * Level names come from Content/GameData.xml; LoadLevel fills the stage from each level file, and
 * the editor writes snake settings and pucks back through SaveLevel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml;
using System.Xml.Linq;

namespace Slither
{
	/// <summary>
	/// This is the main type for your game
	/// </summary>
	public class SlitherGame : Game
	{
		#region Static

		/// <summary>
		/// Shared handles for other types: Graphics, ContentMan, Sprites and Instance are set in
		/// the constructor or LoadContent, and Time is replaced at the start of each Update.
		/// </summary>
		public static GraphicsDeviceManager Graphics = null;
		public static ContentManager ContentMan = null;
		public static GameTime Time = null;
		public static SpriteBatch Sprites = null;
		public static SlitherGame Instance = null;
		public static SpriteFont Font = null;
		public static SoundEffect AcceptSound = null;
		public static SoundEffect BiteSound = null;
		/// <summary>
		/// Volume passed to every AcceptSound and BiteSound Play call in this class, on
		/// SoundEffect's 0 to 1 scale.
		/// </summary>
		public static float SoundVolume = 0.0f;
		public static float MusicVolume = 0.7f;

		/// <summary>
		/// Stage size in game units; LoadLevel overwrites these from a level's Width and Height
		/// elements, and both space conversions and GeneratePucks' ring centre depend on them.
		/// </summary>
		public static float StageWidth = 40.0f;
		public static float StageHeight = 40.0f;
		public static float StageFitToScreen = 0.9f;   // what percentage of the screen the stage should fit in

		/// <summary>
		/// Seconds Scoring waits before an accept input counts, and seconds LeavingScore waits
		/// before loading the next level or returning to the menu.
		/// </summary>
		public static float ScoreScrollTime = 1.0f;

		/// <summary>
		/// Length in seconds of each slot in the score reveal; GetScoreAlpha places slot n at n *
		/// PuckPulseTime.
		/// </summary>
		public static float PuckPulseTime = 0.5f;
		/// <summary>
		/// Peak size factor of a pulse, applied as 1 + smoothed * (PuckPulseScale - 1), so 2.0
		/// doubles the size at the middle of a slot.
		/// </summary>
		public static float PuckPulseScale = 2.0f;
		/// <summary>
		/// Number of empty slots before the first puck pulses; with 1 and 0.5 s the first puck
		/// starts 0.5 s into Scoring.
		/// </summary>
		public static int PuckPulseDelay = 1;
		
		/// <summary>
		/// Duration of the white flash at the start of Scoring and of the fade to black during
		/// LeavingScore.
		/// </summary>
		public static float FlashPulseTime = 0.5f;

		public static float FadeTime = 0.2f;

		/// <summary>
		/// Button centres in pixels, used both as draw positions and in the raw mouse hit tests, so
		/// they are laid out for the 800x800 back buffer set in the constructor.
		/// </summary>
		public static Vector2 MenuPlayPos = new Vector2(400.0f, 580.0f);
		public static Vector2 MenuHTPPos = new Vector2(400.0f, 660.0f);
		/// <summary>
		/// A hovered button grows to 1 + MenuGrowMultiplier (1.2x) over MenuGrowShrinkTime seconds
		/// and shrinks back over the same time.
		/// </summary>
		public static float MenuGrowShrinkTime = 0.25f;
		public static float MenuGrowMultiplier = 0.2f;
		#endregion

		#region Enumerations

		/// <summary>
		/// Draw tests the range HowToPlay1 to LeavingHTP2 with comparisons on the enum values, so
		/// the four tutorial states must stay contiguous and in this order.
		/// </summary>
		public enum GameState
		{
			MainMenu,
			LeavingMenu,
			HowToPlay1,
			LeavingHTP1,
			HowToPlay2,
			LeavingHTP2,
			FadeIn,
			Playing,
			Editor,
			Scoring,
			ScoreTime,
			ScoreWait,
			LeavingScore,
		}

		#endregion

		#region Fields

		GraphicsDeviceManager graphics;
		SpriteBatch spriteBatch;

		/// <summary>
		/// Full-screen destination rectangle for the title, background and tutorial images;
		/// LoadContent copies the device viewport size into it.
		/// </summary>
		public Rectangle Viewport = new Rectangle();

		public Texture2D Background;
		public Texture2D Title;
		public Texture2D ScoreFrame;
		/// <summary>
		/// Stretched over the whole viewport and tinted for the fade and flash overlays.
		/// </summary>
		public Texture2D White;
		public Texture2D HowToPlay1;
		public Texture2D HowToPlay2;
		public Texture2D MenuPlayTex;
		public Texture2D MenuHTPTex;

		public Song Music;

		public Color ClearColor = Color.Black;
		public Color FontColor = new Color(96, 63, 24);

		/// <summary>
		/// LoadLevel clears and refills Pucks; the editor adds, moves and removes entries directly.
		/// </summary>
		public Snake TheSnake = new Snake();
		public List<Puck> Pucks = new List<Puck>();

		/// <summary>
		/// ScoreLevel runs once when the snake closes; its regions, raw score, time factor and
		/// final score then drive the score screen.
		/// </summary>
		public Judge2 Judger = new Judge2();

		/// <summary>
		/// Level names in GameData.xml order; each name maps to Content/Levels/&lt;name&gt;.xml,
		/// and CurrentLevel indexes this list.
		/// </summary>
		public List<string> Levels = new List<string>();
		public int CurrentLevel = 0;
		public int CurrentScore = 0;

		/// <summary>
		/// Total game seconds at the last State assignment; stateTime in Update and the draw
		/// animations is measured from here.
		/// </summary>
		public float StateStartTime = 0.0f;
		private GameState state;
		public GameState State
		{
			get { return state; }
			// The setter reads Time, so State can only be assigned once Update has stored a
			// GameTime. Assigning the same state again still restarts the timer.
			set
			{
				state = value;
				StateStartTime = (float)Time.TotalGameTime.TotalSeconds;
			}
		}
		/// <summary>
		/// Whether the left mouse button was down last frame in the score states, so ScoreTime and
		/// ScoreWait react only to a fresh press.
		/// </summary>
		public bool PreviousMouseState = false;
		/// <summary>
		/// Decides where LeavingMenu goes: the tutorial screens when true, FadeIn and play when
		/// false.
		/// </summary>
		public bool InTutorial = false;
		/// <summary>
		/// stateTime at the moment the hover over Play last changed; DrawMainMenu measures the grow
		/// or shrink from it. The HTP pair works the same way.
		/// </summary>
		public bool MouseOverPlay = false;
		public float MouseOverPlayTime = 0.0f;
		public bool MouseOverHTP = false;
		public float MouseOverHTPTime = 0.0f;
		/// <summary>
		/// Set when leaving the score screen; true keeps CurrentLevel so LeavingScore reloads the
		/// same level.
		/// </summary>
		public bool Retry = false;

		/// <summary>
		/// When not null, the editor also saves each level to this prefix joined directly with the
		/// level name and ".xml".
		/// </summary>
		public string DataPath = null;

		/// <summary>
		/// True while playing a level launched from the editor with End; an accept on the score
		/// screen then returns to the Editor instead of the score sequence.
		/// </summary>
		public bool EditorTest = false;
		/// <summary>
		/// Latch so a held input acts once: in the editor one puck per mouse press, and elsewhere
		/// one return to the menu per Escape or Back press. It is cleared only when the relevant
		/// inputs are all released.
		/// </summary>
		bool ButtonDown = false;
		/// <summary>
		/// Puck created by the current editor mouse press; it follows the cursor each frame until
		/// all mouse buttons are released.
		/// </summary>
		Puck EditorMousePuck = null;

		/// <summary>
		/// True while S is held on the score screen; DrawScoreScreen then shows only the background
		/// and the judge's own drawing.
		/// </summary>
		public static bool DebugScoreDisplay = false;

		/// <summary>
		/// Last frame's pad state; gamepad buttons act on release, when down here and up in the
		/// current state.
		/// </summary>
		public GamePadState OldGamePadState = GamePad.GetState(PlayerIndex.One);
		#endregion



		#region Initialization and Loading


		/// <summary>
		/// Requests an 800x800 back buffer and publishes the manager, content manager and instance
		/// through the static fields.
		/// </summary>
		public SlitherGame()
		{
			graphics = new GraphicsDeviceManager(this);
			this.graphics.PreferredBackBufferWidth = 800;
			this.graphics.PreferredBackBufferHeight = 800;
			Graphics = graphics;
			Content.RootDirectory = "Content";
			ContentMan = Content;
			Instance = this;
            this.IsMouseVisible = true;
		}

		/// <summary>
		/// Allows the game to perform any initialization it needs to before starting to run.
		/// This is where it can query for any required services and load any non-graphic
		/// related content.  Calling base.Initialize will enumerate through any components
		/// and initialize them as well.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();
		}

		/// <summary>
		/// LoadContent will be called once per game and is the place to load
		/// all of your content.
		/// </summary>
		protected override void LoadContent()
		{
			// Point filtering on the shared sampler, which DrawBackground also uses, so the
			// background is drawn unsmoothed as well.
			Puck.PuckSampler.Filter = TextureFilter.Point;

			// The viewport is read only once the device exists, which is why this happens here and
			// not in the constructor.
			Viewport.X = 0;
			Viewport.Y = 0;
			Viewport.Width = Graphics.GraphicsDevice.Viewport.Width;
			Viewport.Height = Graphics.GraphicsDevice.Viewport.Height;

			Font = Content.Load<SpriteFont>("SpriteFont1");

			Title = Content.Load<Texture2D>("Title2");
			ScoreFrame = Content.Load<Texture2D>("ScoreFrame2");
			White = Content.Load<Texture2D>("White");

			AcceptSound = Content.Load<SoundEffect>("Audio/Accept");
			BiteSound = Content.Load<SoundEffect>("Audio/BiteTail");

			Music = Content.Load<Song>("Audio/techorgan");
			// Only the volume is set here; the song starts when play begins, from FadeIn or
			// LeavingScore.
			MediaPlayer.Volume = MusicVolume;

			// create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

			Sprites = spriteBatch;

			Judger.LoadContent();

			// Skips the root, then appends the text of every Level element.
			// ReadElementContentAsString already moves past the element, so only other nodes take
			// an explicit Read, which keeps the loop from stalling.
			XmlReader reader = XmlReader.Create("Content/GameData.xml");
			try
			{
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "Level")
						{
							Levels.Add(reader.ReadElementContentAsString());
						}
						else
						{
							reader.Read();
						}
					}
					else
					{
						reader.Read();
					}
				}
			}
			finally
			{
				// Closes the reader even when parsing throws.
				reader.Close();
			}
			// Must run before the first Update, because LoadLevel also loads MenuPlayTex and
			// MenuHTPTex, which the menu hit test reads. An empty level list throws here.
			LoadLevel(Levels[CurrentLevel]);
        }

		/// <summary>
		/// UnloadContent will be called once per game and is the place to unload
		/// all content.
		/// </summary>
		protected override void UnloadContent()
		{
		}

		#endregion

		/// <summary>
		/// Allows the game to run logic such as updating the world,
		/// checking for collisions, gathering input, and playing audio.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Update(GameTime gameTime)
		{
			// Stored first because the State setter and every timing calculation below read Time.
			Time = gameTime;

			// get input
			GamePadState gamePad1State = GamePad.GetState(PlayerIndex.One);

			float totalTime = (float)Time.TotalGameTime.TotalSeconds;
			float stateTime = totalTime - StateStartTime;
			// updating per state
			if (state == GameState.MainMenu)
			{
				// get the mouse state
				MouseState mouseState = Mouse.GetState();

				// Hit boxes are the unscaled texture bounds centred on each button position, with
				// strict comparisons, so the grow animation does not change the clickable area.
				bool tempMouseOverPlay = (mouseState.X > MenuPlayPos.X - MenuPlayTex.Width / 2f &&
					mouseState.X < MenuPlayPos.X + MenuPlayTex.Width / 2f &&
					mouseState.Y > MenuPlayPos.Y - MenuPlayTex.Height / 2f &&
					mouseState.Y < MenuPlayPos.Y + MenuPlayTex.Height / 2f);
				bool tempMouseOverHTP = (mouseState.X > MenuHTPPos.X - MenuHTPTex.Width / 2f &&
					mouseState.X < MenuHTPPos.X + MenuHTPTex.Width / 2f &&
					mouseState.Y > MenuHTPPos.Y - MenuHTPTex.Height / 2f &&
					mouseState.Y < MenuHTPPos.Y + MenuHTPTex.Height / 2f);

				// Restarts the hover animation from the current time whenever the hover flag
				// changes in either direction.
				if ((tempMouseOverPlay && !MouseOverPlay) || (!tempMouseOverPlay && MouseOverPlay))
				{
					MouseOverPlayTime = stateTime;
				}
				MouseOverPlay = tempMouseOverPlay;
				if ((tempMouseOverHTP && !MouseOverHTP) || (!tempMouseOverHTP && MouseOverHTP))
				{
					MouseOverHTPTime = stateTime;
				}
				MouseOverHTP = tempMouseOverHTP;

				// buttons
				if ((OldGamePadState.IsButtonDown(Buttons.A) && gamePad1State.IsButtonUp(Buttons.A)) ||
					Mouse.GetState().LeftButton == ButtonState.Pressed)
				{
					// play button
					if (MouseOverPlay)
					{
						// Play always starts from the first level and reloads it, so a new game
						// never continues from where the last one ended.
						InTutorial = false;
						AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
						State = GameState.LeavingMenu;
						CurrentLevel = 0;
						LoadLevel(Levels[CurrentLevel]);
					}
					// how to play button
					else if (MouseOverHTP)
					{
						InTutorial = true;
						AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
						State = GameState.LeavingMenu;
					}
				}

				// exit on escape
				if (gamePad1State.Buttons.Back == ButtonState.Pressed ||
					Keyboard.GetState().IsKeyDown(Keys.Escape))
				{
					// An Escape that brought the game back to the menu set ButtonDown, so the same
					// held press does not also exit; the key must be released and pressed again.
					if (!ButtonDown)
					{
						Exit();
					}
				}
			} // main menu
			else if (state == GameState.LeavingMenu)
			{
				// transition to tutorial or new game
				if (stateTime > FadeTime)
				{
					// The fade to black has finished; pick the tutorial or the game.
					if (InTutorial)
					{
						State = GameState.HowToPlay1;
					}
					else
					{
						State = GameState.FadeIn;
					}
				}
			}
			else if (state == GameState.FadeIn)
			{
				if (stateTime > FadeTime)
				{
					// Music starts at the moment control passes to the player.
					MediaPlayer.Play(Music);
					State = GameState.Playing;
				}
			}
			else if (state == GameState.Playing)
			{
				// check for debug
				if ((OldGamePadState.IsButtonDown(Buttons.RightStick) && gamePad1State.IsButtonUp(Buttons.RightStick)) ||
					Keyboard.GetState().IsKeyDown(Keys.Home))
				{
					// The rest of this branch still runs this frame, so the snake and pucks update
					// once more after the switch.
					State = GameState.Editor;
				}

				// update
				TheSnake.Update(false);
				// Pucks update after the snake each frame.
				foreach (Puck p in Pucks)
				{
					p.Update();
				}

				// check for snake closure
				if (TheSnake.CheckForClosed())
				{
					// A closed snake ends the level and starts the score screen.
					BiteSound.Play(SoundVolume, 0.0f, 0.0f);

					// record time
					float elapsedTime = (float)Time.TotalGameTime.TotalSeconds - StateStartTime;

					// move to the scoring state
					State = GameState.Scoring;
					// elapsedTime was taken before the State assignment because the setter resets
					// StateStartTime; ScoreLevel receives the seconds spent in Playing since the
					// last entry into that state.
					CurrentScore = Judger.ScoreLevel(elapsedTime);
				}
			}
			else if (state == GameState.Editor)
			{
				// run the snake for editing movement
				TheSnake.Update(true);

				// check for quitting editor
				if ((OldGamePadState.IsButtonDown(Buttons.RightStick) && gamePad1State.IsButtonUp(Buttons.RightStick)) ||
					Keyboard.GetState().IsKeyDown(Keys.Escape))
				{
					// Saves to the path LoadLevel reads from and, when DataPath is set, a second
					// copy.
					SaveLevel("Content/Levels/" + Levels[CurrentLevel] + ".xml");
					if (DataPath != null)
					{
						SaveLevel(DataPath + Levels[CurrentLevel] + ".xml");
					}

					EditorTest = false;
					// Escape leaves the editor into normal play without test mode.
					State = GameState.Playing;
					// Setting the latch stops the still-held Escape from triggering the return to
					// the menu later this same frame, because the state is no longer Editor when
					// that check runs.
					ButtonDown = true;
				}

				// get the mouse state
				MouseState mouseState = Mouse.GetState();

				// check for saving and testing
				if ((OldGamePadState.IsButtonDown(Buttons.Y) && gamePad1State.IsButtonUp(Buttons.Y)) ||
					Keyboard.GetState().IsKeyDown(Keys.End))
				{
					// Saves and then reloads from the saved file so the test run starts from the
					// stored layout and snake settings.
					SaveLevel("Content/Levels/" + Levels[CurrentLevel] + ".xml");
					if (DataPath != null)
					{
						SaveLevel(DataPath + Levels[CurrentLevel] + ".xml");
					}

					LoadLevel(Levels[CurrentLevel]);

					EditorTest = true;
					State = GameState.Playing;
				}

				// edit input
				if (OldGamePadState.IsButtonDown(Buttons.DPadUp) && gamePad1State.IsButtonUp(Buttons.DPadUp))
				{
					// Each D-pad release changes speed by 1 or trail length by 2.5; SaveLevel
					// writes these as Speed and MaxLength.
					TheSnake.MinSpeed++;
				}
				if (OldGamePadState.IsButtonDown(Buttons.DPadDown) && gamePad1State.IsButtonUp(Buttons.DPadDown))
				{
					TheSnake.MinSpeed--;
				}
				if (OldGamePadState.IsButtonDown(Buttons.DPadLeft) && gamePad1State.IsButtonUp(Buttons.DPadLeft))
				{
					Trail.TileLength -= 2.5f;
				}
				if (OldGamePadState.IsButtonDown(Buttons.DPadRight) && gamePad1State.IsButtonUp(Buttons.DPadRight))
				{
					Trail.TileLength += 2.5f;
				}

				// add a puck to the level at the snake's position
				if (OldGamePadState.IsButtonDown(Buttons.X) && gamePad1State.IsButtonUp(Buttons.X))
				{
					// X adds a puck with Alignment true at the snake's position and B adds one
					// with Alignment false.
					Puck newPuck = new Puck();
					newPuck.Position = TheSnake.Position;
					newPuck.Alignment = true;
					Pucks.Add(newPuck);
				}
				if (OldGamePadState.IsButtonDown(Buttons.B) && gamePad1State.IsButtonUp(Buttons.B))
				{
					Puck newPuck = new Puck();
					newPuck.Position = TheSnake.Position;
					newPuck.Alignment = false;
					Pucks.Add(newPuck);
				}
				// remove a puck
				if (OldGamePadState.IsButtonDown(Buttons.A) && gamePad1State.IsButtonUp(Buttons.A))
				{
					// A removes the puck nearest the snake; FindNearestPuck returns -1 when the
					// list is empty.
					int index = FindNearestPuck(TheSnake.Position);
					if (index != -1)
					{
						Pucks.RemoveAt(index);
					}
				}
				// decrease the size of a puck
				if (OldGamePadState.IsButtonDown(Buttons.LeftShoulder) && gamePad1State.IsButtonUp(Buttons.LeftShoulder))
				{
					int index = FindNearestPuck(TheSnake.Position);
					if (index != -1)
					{
						// Shoulder buttons shrink or grow the nearest puck by 0.2 units per
						// release.
						Pucks[index].Radius -= 0.2f;
					}
				}
				// increase the size of a puck
				if (OldGamePadState.IsButtonDown(Buttons.RightShoulder) && gamePad1State.IsButtonUp(Buttons.RightShoulder))
				{
					int index = FindNearestPuck(TheSnake.Position);
					if (index != -1)
					{
						Pucks[index].Radius += 0.2f;
					}
				}

				// run editing controls with mouse
				if (mouseState.LeftButton == ButtonState.Pressed && !ButtonDown)
				{
					// Left and right mouse buttons create a true or false aligned puck that is
					// dragged with the cursor. The else-if chain gives left priority over right
					// and right over middle, and the latch allows one action per press.
					EditorMousePuck = new Puck();
					EditorMousePuck.Alignment = true;
					ButtonDown = true;

					Pucks.Add(EditorMousePuck);
				}
				else if (mouseState.RightButton == ButtonState.Pressed && !ButtonDown)
				{
					EditorMousePuck = new Puck();
					EditorMousePuck.Alignment = false;
					ButtonDown = true;

					Pucks.Add(EditorMousePuck);
				}
				else if (mouseState.MiddleButton == ButtonState.Pressed && !ButtonDown)
				{
					// Middle click removes the puck nearest the cursor after converting its pixel
					// position into stage units.
					Vector2 gameSpace = Vector2.Zero;
					ScreenSpaceToGameSpace(mouseState.X, mouseState.Y, ref gameSpace);

					int index = FindNearestPuck(gameSpace);
					if (index != -1)
					{
						Pucks.RemoveAt(index);
					}
					ButtonDown = true;
				}

				// Releasing every mouse button drops the dragged puck where it is and clears the
				// latch. The state test stops this from clearing the latch set by an Escape exit
				// earlier in the same frame.
				if (state == GameState.Editor && ButtonDown && mouseState.LeftButton == ButtonState.Released && mouseState.RightButton == ButtonState.Released &&
					mouseState.MiddleButton == ButtonState.Released)
				{
					EditorMousePuck = null;
					ButtonDown = false;
				}

				// Runs in the same frame as creation too, so a new puck appears under the cursor
				// at once.
				if (EditorMousePuck != null)
				{
					Vector2 gameSpace = Vector2.Zero;
					ScreenSpaceToGameSpace(mouseState.X, mouseState.Y, ref gameSpace);

					EditorMousePuck.Position = gameSpace;
				}
			}
			else if (state == GameState.Scoring)
			{
				// Accepts are ignored for the first ScoreScrollTime seconds. The left mouse check
				// is level-based, so PreviousMouseState is recorded below to keep the same held
				// click from also counting in ScoreTime.
				if (stateTime > ScoreScrollTime)
				{
					if ((OldGamePadState.IsButtonDown(Buttons.A) && gamePad1State.IsButtonUp(Buttons.A)) ||
						Mouse.GetState().LeftButton == ButtonState.Pressed)
					{
						// A test run from the editor skips the score sequence and returns to
						// editing.
						if (EditorTest)
						{
							State = GameState.Editor;
						}
						else
						{
							State = GameState.ScoreTime;
							AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
							Retry = false;
						}
					}
				}
				KeyboardState keyboardState = Keyboard.GetState();


				DebugScoreDisplay = keyboardState.IsKeyDown(Keys.S);

				// B release or right click retries the level at any time during Scoring, even
				// before ScoreScrollTime.
				if ((OldGamePadState.IsButtonDown(Buttons.B) && gamePad1State.IsButtonUp(Buttons.B)) ||
					Mouse.GetState().RightButton == ButtonState.Pressed)
				{
					this.State = GameState.LeavingScore;
					Retry = true;
				}
				PreviousMouseState = Mouse.GetState().LeftButton == ButtonState.Pressed;
			}
			else if (state == GameState.ScoreTime || state == GameState.ScoreWait)
			{
				// check the mouse
				MouseState mouseState = Mouse.GetState();
				// Only a new left press counts: in ScoreTime it skips to ScoreWait, and in
				// ScoreWait it leaves the score screen.
				if (mouseState.LeftButton == ButtonState.Pressed && !PreviousMouseState)
				{
					State = (state == GameState.ScoreTime ? GameState.ScoreWait : GameState.LeavingScore);
					AcceptSound.Play(SoundVolume, 0.0f, 0.0f);
					Retry = false;
				}
				KeyboardState keyboardState = Keyboard.GetState();

				DebugScoreDisplay = keyboardState.IsKeyDown(Keys.S);

				// check for retry
				if (mouseState.RightButton == ButtonState.Pressed)
				{
					State = GameState.LeavingScore;
					Retry = true;
				}
				PreviousMouseState = Mouse.GetState().LeftButton == ButtonState.Pressed;
			} // show score
			else if (state == GameState.LeavingScore)
			{
				// After ScoreScrollTime the next level loads, or the same one when Retry is set.
				// Running past the last level returns to the menu with hover state reset.
				if (stateTime > ScoreScrollTime)
				{
					if (!Retry)
					{
						CurrentLevel++;
					}
					if (CurrentLevel >= Levels.Count)
					{
						// With hover times at 0 and both flags false, DrawMainMenu draws both
						// buttons at scale 1 on return.
						MouseOverPlay = false;
						MouseOverHTP = false;
						MouseOverPlayTime = 0.0f;
						MouseOverHTPTime = 0.0f;
						State = GameState.MainMenu;
					}
					else
					{
						// State is set before LoadLevel, so the play timer starts before the level
						// file is read.
						MediaPlayer.Play(Music);
						State = GameState.Playing;
						LoadLevel(Levels[CurrentLevel]);
					}
				}
			}
			else if (state == GameState.HowToPlay1)
			{
				MouseState mouseState = Mouse.GetState();
				// A held left button advances the tutorial, because this check is level-based
				// rather than edge-based.
				if (mouseState.LeftButton == ButtonState.Pressed)
				{
					State = GameState.LeavingHTP1;
				}
			}
			else if (state == GameState.HowToPlay2)
			{
				MouseState mouseState = Mouse.GetState();
				if (mouseState.LeftButton == ButtonState.Pressed)
				{
					State = GameState.LeavingHTP2;
				}
			}
			else if (state == GameState.LeavingHTP2)
			{
				if (stateTime > FadeTime)
				{
					// Ending the tutorial clears InTutorial and resets hover so the menu buttons
					// start unscaled.
					InTutorial = false;
					MouseOverPlay = false;
					MouseOverHTP = false;
					MouseOverPlayTime = 0.0f;
					MouseOverHTPTime = 0.0f;
					State = GameState.MainMenu;
				}
			}
			else if (state == GameState.LeavingHTP1)
			{
				if (stateTime > FadeTime)
				{
					State = GameState.HowToPlay2;
				}
			}

			// exit on escape
			if (state != GameState.Editor)
			{
				// Outside the editor, Escape or Back returns to the menu once per press. On the
				// menu itself the earlier branch has already called Exit when the latch was clear.
				if (gamePad1State.Buttons.Back == ButtonState.Pressed ||
					Keyboard.GetState().IsKeyDown(Keys.Escape))
				{
					if (!ButtonDown)
					{
						State = GameState.MainMenu;
						ButtonDown = true;
					}
				}

				// The latch clears only when both Back and Escape are up.
				if ((GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Released &&
					Keyboard.GetState().IsKeyUp(Keys.Escape)))
				{
					ButtonDown = false;
				}
			}


			base.Update(gameTime);

			// Saved after every check so next frame's release tests compare against this frame.
			OldGamePadState = gamePad1State;
		}

		/// <summary>
		/// Linear scan by squared distance, which orders the same as true distance without a square
		/// root. The strict comparison keeps the earliest index on ties, and an empty list returns
		/// -1.
		/// </summary>
		public int FindNearestPuck(Vector2 position)
		{
			int index = -1;
			float distance = 0.0f;

			for (int i = 0; i < Pucks.Count; i++)
			{
				float tempDist = Vector2.DistanceSquared(Pucks[i].Position, position);

				if (index == -1 || tempDist < distance)
				{
					index = i;
					distance = tempDist;
				}
			}

			return index;
		}

		/// <summary>
		/// This is called when the game should draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		protected override void Draw(GameTime gameTime)
		{
			// The state chooses the layers; these are separate ifs, so some states stack several
			// layers, such as LeavingScore drawing the score screen and then a fade to black over
			// FlashPulseTime.
			GraphicsDevice.Clear(ClearColor);

			if (state == GameState.MainMenu || state == GameState.LeavingMenu)
			{
				DrawMainMenu();

				DrawFade(state == GameState.LeavingMenu, FadeTime);
			}
			if (state == GameState.Scoring || state == GameState.ScoreWait || state == GameState.ScoreTime ||
				state == GameState.LeavingScore)
			{
				DrawScoreScreen();
			}
			// draw the flash
			if (state == GameState.LeavingScore)
			{
				DrawFade(true, FlashPulseTime);
			}
			if (state == GameState.Playing || state == GameState.FadeIn || state == GameState.Editor)
			{
				DrawBackground();

				DrawSimulation();
			}
			if (state == GameState.FadeIn)
			{
				DrawFade(false, FadeTime);
			}
			// Covers HowToPlay1, LeavingHTP1, HowToPlay2 and LeavingHTP2 through their enum order;
			// the leaving states fade out.
			if (state >= GameState.HowToPlay1 && state <= GameState.LeavingHTP2)
			{
				bool fadeOut = (state == GameState.LeavingHTP1 || state == GameState.LeavingHTP2);

				DrawHowToPlay();

				DrawFade(fadeOut, FadeTime);
			}

			base.Draw(gameTime);
		}

		/// <summary>
		/// Scale is t = (time since hover change) / MenuGrowShrinkTime, clamped to 0..1, inverted
		/// when not hovered, smoothstepped, then mapped to 1 + 0.2 * t. For example, 0.125 s after
		/// hovering, t = 0.5, smoothstep gives 0.5, and the scale is 1.1; 0.25 s after leaving, the
		/// scale is back to 1.0.
		/// </summary>
		public void DrawMainMenu()
		{
			// figure out the draw scales. grow big and then small and stay if over play or htp. get big
			// and return if not
			float stateTime = (float)Time.TotalGameTime.TotalSeconds;
			float livingTime = stateTime - StateStartTime;

			float playScale = MathHelper.Clamp((livingTime - MouseOverPlayTime) / MenuGrowShrinkTime, 0, 1);
			if (!MouseOverPlay)
			{
				playScale = 1 - playScale;
			}
			// smoothstep
			playScale = 3 * playScale * playScale - 2 * playScale * playScale * playScale;
			playScale = 1 + MenuGrowMultiplier * playScale;

			float htpScale = MathHelper.Clamp((livingTime - MouseOverHTPTime) / MenuGrowShrinkTime, 0, 1);
			if (!MouseOverHTP)
			{
				htpScale = 1 - htpScale;
			}
			// smoothstep
			htpScale = 3 * htpScale * htpScale - 2 * htpScale * htpScale * htpScale;
			htpScale = 1 + MenuGrowMultiplier * htpScale;

			Sprites.Begin();
			// The title is stretched over the full viewport and the buttons are drawn around their
			// centres on top.
			Sprites.Draw(Title, Viewport, Color.White);
			Sprites.Draw(MenuPlayTex, MenuPlayPos, null, Color.White, 0.0f,
				new Vector2(MenuPlayTex.Width / 2f, MenuPlayTex.Height / 2f),
				playScale, SpriteEffects.None, 0.0f);
			Sprites.Draw(MenuHTPTex, MenuHTPPos, null, Color.White, 0.0f,
				new Vector2(MenuHTPTex.Width / 2f, MenuHTPTex.Height / 2f),
				htpScale, SpriteEffects.None, 0.0f);
			Sprites.End();
		}
		public void DrawBackground()
		{
			// Uses the puck sampler so the background shares its point filtering.
			Sprites.Begin(SpriteSortMode.Texture, BlendState.AlphaBlend, Puck.PuckSampler, null, null);
			Sprites.Draw(Background, Viewport, Color.White);
			Sprites.End();
		}
		public void DrawScoreScreen()
		{
			DrawBackground();
			Judger.Draw();
			// Holding the right shoulder or S hides the animated score layer, leaving only the
			// judge's drawing over the background.
			if (GamePad.GetState(PlayerIndex.One).IsButtonDown(Buttons.RightShoulder) || DebugScoreDisplay)
			{
				return;
			}
			DrawScoreSim();
		}
		public void DrawSimulation()
		{
			TheSnake.Draw();
			// Pucks are drawn additively, so overlapping pucks brighten each other.
			Sprites.Begin(SpriteSortMode.Texture, BlendState.Additive);
			foreach (Puck p in Pucks)
			{
				p.Draw();
			}
			Sprites.End();
		}
		/// <summary>
		/// In Scoring, time is cut into PuckPulseTime slots starting at PuckPulseDelay. Each scored
		/// puck takes one slot, and each region that has scored pucks takes one more slot to move
		/// the score text toward the next such region. With delay 1 and 0.5 s slots, region A with
		/// two pucks and region B with one use slots 1 to 5, so numVisited ends at 6 and Scoring
		/// ends after 3.0 s.
		/// </summary>
		public void DrawScoreSim()
		{
			TheSnake.Draw();

            // get the time spent in this state
            float stateTime = (float)Time.TotalGameTime.TotalSeconds - StateStartTime;
			int displayedScore = 0;
			Vector2 screenSpace = new Vector2(Graphics.GraphicsDevice.Viewport.Width / 2f, Graphics.GraphicsDevice.Viewport.Height / 2f);
			Vector2 textPosition = screenSpace;
			float textScale = 1f;

			if (state == GameState.Scoring)
			{
				// draw the levels
				int numVisited = PuckPulseDelay;
				bool drawOffScreen = false;
				Sprites.Begin(SpriteSortMode.Texture, BlendState.Additive);
				for (int l = 0; l < Judger.ScoreRegionList.Count; l++)
				{
					// Regions without scored pucks get no slot and no text movement.
					Judge2.ScoreHelperRegion region = Judger.ScoreRegionList[l];
					if (region.ScoredPucks.Count == 0)
					{
						continue;
					}

					// get an alpha
					float nonSmoothed = 0.0f;
					float percent = 0.0f;
					for (int i = 0; i < region.ScoredPucks.Count; i++)
					{
						Judge2.ScoreHelperPuck puck = region.ScoredPucks[i];

						// get the pulse time and see how it's doing
						GetScoreAlpha(numVisited, stateTime, ref nonSmoothed, ref percent);
						// A puck's points are added once its slot is more than half done, rounded
						// half away from zero before truncation; for example, -2.6 becomes -3.1
						// and then -3.
						if (nonSmoothed > 0.5f)
						{
							float adjust = puck.FinalScore > 0 ? 0.5f : -0.5f;
							displayedScore += (int)(puck.FinalScore * Judge2.PuckMultiplier + adjust);
						}

						// draw the puck
						puck.Puck.Draw(1.0f + percent * (PuckPulseScale - 1.0f));

						// check moving region
						if (nonSmoothed > 0.0f && nonSmoothed <= 1.0f)
						{
							// While a puck's slot is running, the score text sits at its region's
							// centre.
							textPosition = region.Center;
						}

						numVisited++;
					} // for each puck

					// This is the region's extra slot, used to move the text on.
					GetScoreAlpha(numVisited, stateTime, ref nonSmoothed, ref percent);
					if (nonSmoothed > 0.0f && nonSmoothed <= 1.0f)
					{
						Vector2 nextCenter = screenSpace;

						Judge2.ScoreHelperRegion scoredRegion = null;
						// Looks for the next region that has scored pucks; when none is left, the
						// text moves to the screen centre.
						for (int r = l + 1; r <= Judger.ScoreRegionList.Count - 1; r++)
						{
							if (Judger.ScoreRegionList[r].ScoredPucks.Count > 0)
							{
								scoredRegion = Judger.ScoreRegionList[r];
								break;
							}
						}
						if (scoredRegion != null)
						{
							nextCenter = scoredRegion.Center;
						}

						Vector2 regionCenter = region.Center;
						// Smoothstep eases the move so the text starts and stops slowly.
						nonSmoothed = 3 * nonSmoothed * nonSmoothed - 2 * nonSmoothed * nonSmoothed * nonSmoothed;
						// At nonSmoothed 0 this gives regionCenter; at 1 it gives nextCenter.
						textPosition = nextCenter * nonSmoothed + regionCenter * (1.0f - nonSmoothed);

						// Once a move is under way, later regions in this loop no longer override
						// textScale.
						drawOffScreen = true;
						textScale = 1.0f;
					}
					else
					{
						// Otherwise the text pulses on a repeating PuckPulseTime cycle, taken as
						// slot 0 of the time modulo the slot length.
						float normalizedStateTime = stateTime % PuckPulseTime;
						GetScoreAlpha(0, normalizedStateTime, ref nonSmoothed, ref percent);
						if (!drawOffScreen)
						{
							textScale = 1.0f + percent * (PuckPulseScale - 1.0f);
						}
					}

					numVisited++;
				} // for each level
				// After the last slot the text returns to normal size.
				if (stateTime > numVisited * PuckPulseTime)
				{
					textScale = 1.0f;
				}

				Sprites.End();

				// wait for all the pucks to be finished
				if (stateTime > numVisited * PuckPulseTime)
				{
					// The draw pass ends Scoring itself once every slot has elapsed. stateTime is
					// recomputed because the setter restarted the timer, so the rest of this pass
					// uses time in ScoreTime.
					if (state == GameState.Scoring)
					{
						State = GameState.ScoreTime;
						stateTime = (float)Time.TotalGameTime.TotalSeconds - StateStartTime;
					}
				}
			} // GameState.Scoring
			else if (state == GameState.ScoreTime)
			{
				// ScoreTime starts from the raw score and applies the time factor below; later
				// states show the judge's final score.
				displayedScore = Judger.RawScore;
			}
			else
			{
				displayedScore = Judger.FinalScore;
			}

			// draw pucks
			Sprites.Begin(SpriteSortMode.Texture, BlendState.Additive);
			foreach (Puck p in Pucks)
			{
				p.Draw();
			}
			Sprites.End();

			// draw text
			Sprites.Begin(SpriteSortMode.Texture, BlendState.AlphaBlend);
			{
				Vector2 origin = Vector2.Zero;
				Vector2 framePos = new Vector2(ScoreFrame.Width / 2f, ScoreFrame.Height / 2f);
				// draw the time multiplier
				if (state != GameState.Scoring)
				{
					// The time multiplier uses slot 1 of ScoreTime, 0.5 to 1.0 s with the default
					// timings. Past the slot's midpoint the shown score becomes RawScore *
					// FinalTimeFactor, rounded half away from zero; for example, 120 * 1.5 + 0.5 =
					// 180.5, which truncates to 180. When the slot completes, the draw pass moves
					// the state on to ScoreWait.
					float nonSmoothed = 0.0f;
					float scale = 1.0f;
					GetScoreAlpha(1, stateTime, ref nonSmoothed, ref scale);
					if (state == GameState.ScoreTime)
					{
						if (nonSmoothed > 0.5f)
						{
							float adjust = displayedScore > 0 ? 0.5f : -0.5f;
							displayedScore = (int)(displayedScore * Judger.FinalTimeFactor + adjust);
						}

						textScale = 1.0f + scale * (PuckPulseScale - 1.0f);
						if (nonSmoothed >= 1.0f)
						{
							this.State = GameState.ScoreWait;
							stateTime = (float)Time.TotalGameTime.TotalSeconds - StateStartTime;
						}
					}
					// The multiplier text pulses a quarter as much as the score; a textScale of 2
					// gives 1.25.
					float timeScale = 1.0f + (textScale - 1.0f) / 4.0f;
					String timeString = String.Format("Time Multiplier: {0:0.0}", Judger.FinalTimeFactor);
					origin = Font.MeasureString(timeString);
					Vector2 timeOffset = Vector2.Zero;
					// The multiplier panel sits below the text position by half the text height
					// plus 10 pixels, and its frame is stretched 6 by 1.2 behind it.
					timeOffset.Y += origin.Y / 2 + 10;
					Sprites.Draw(ScoreFrame, textPosition + timeOffset, null, Color.White, 0.0f, framePos,
						new Vector2(6.0f, 1.2f), SpriteEffects.None, 0.0f);
					Sprites.DrawString(Font, timeString, textPosition + timeOffset, Color.White, 0.0f,
						origin / 2.0f, timeScale, SpriteEffects.None, 1.0f);
				}

				// draw the number
				String scoreString = displayedScore.ToString();
				origin = Font.MeasureString(scoreString);
				// During Scoring the number stays hidden until halfway through the first puck's
				// slot (0.75 s with the defaults), the moment the first points are added.
				if (state != GameState.Scoring || stateTime > (PuckPulseDelay + 0.5f) * PuckPulseTime)
				{
					Vector2 scoreOffset = Vector2.Zero;
					// Moves the score up by half the text height less 10 pixels, so it sits above
					// the multiplier panel.
					scoreOffset.Y -= origin.Y / 2 - 10;
					Sprites.Draw(ScoreFrame, textPosition + scoreOffset, null, Color.White, 0.0f, framePos,
						1.2f, SpriteEffects.None, 0.0f);
					Sprites.DrawString(Font, scoreString, textPosition + scoreOffset,
						Color.White,
						0.0f, origin / 2.0f, textScale, SpriteEffects.None, 1.0f);
				}
				Sprites.End();
				// draw a bright flash as a last step through
				if (state == GameState.Scoring)
				{
					Color flashColor = Color.White;
					// Flash brightness from a = clamp(t / FlashPulseTime): 1.5a - 0.5 maps 0..1 to
					// -0.5..1, the cubic 2x³ - 3x² + 1 gives 0 at -0.5, 1 at 0 and 0 at 1, and
					// squaring sharpens it. With 0.5 s the flash rises from 0 to full by about
					// 0.17 s and fades to 0 by 0.5 s. It is drawn additively as grey, so it
					// brightens the frame.
					float alpha = MathHelper.Clamp(stateTime / FlashPulseTime, 0, 1);
					alpha = 1.5f * alpha - 0.5f;
					alpha = 2 * alpha * alpha * alpha - 3 * alpha * alpha + 1;
					alpha *= alpha;
					flashColor.R = (byte)(alpha * 255);
					flashColor.G = (byte)(alpha * 255);
					flashColor.B = (byte)(alpha * 255);
					Sprites.Begin(SpriteSortMode.Texture, BlendState.Additive);
					Sprites.Draw(White, Graphics.GraphicsDevice.Viewport.Bounds, null, flashColor);
					Sprites.End();
				}
			}
		}
		/// <summary>
		/// Alpha is the elapsed fraction of duration, clamped to 0..1, and inverted for a fade-in,
		/// so a fade-in starts fully black and clears. For example, 0.1 s into a 0.2 s fade-out
		/// gives 0.5 and A = 127.
		/// </summary>
		public void DrawFade(bool fadeOut, float duration)
		{
			// use the remaining time to set an alpha
			float stateTime = (float)Time.TotalGameTime.TotalSeconds;
			float livingTime = stateTime - StateStartTime;

			// draw a black rectangle over everything
			Sprites.Begin();
			Color color = Color.Black;
			float alpha = MathHelper.Clamp(livingTime / duration, 0, 1);
			if (!fadeOut)
			{
				alpha = 1 - alpha;
			}
			color.A = (byte)(alpha * 255);
			Sprites.Draw(White, Graphics.GraphicsDevice.Viewport.Bounds, null, color);
			Sprites.End();
		}
		public void DrawHowToPlay()
		{
			// The first tutorial image is shown in HowToPlay1 and while leaving it; every other
			// tutorial state shows the second.
			Texture2D tex = (state == GameState.HowToPlay1 || state == GameState.LeavingHTP1) ? HowToPlay1 : HowToPlay2;
			Sprites.Begin();
			Sprites.Draw(tex, Viewport, Color.White);
			Sprites.End();
		}
		/// <summary>
		/// Slot numVisited starts at numVisited * PuckPulseTime. nonSmoothed is the raw fraction
		/// through it, negative before and above 1 after. smoothed is a clamped triangle, rising 0
		/// to 1 over the first half and falling back over the second, passed through smoothstep.
		/// For example, with 0.5 s slots and numVisited 2, time 1.125 gives 0.25, then 0.5, then
		/// 0.5 smoothed; time 1.25 gives 0.5, the peak of 1.
		/// </summary>
		public void GetScoreAlpha(int numVisited, float stateTime, ref float nonSmoothed, ref float smoothed)
		{
			float start = numVisited * PuckPulseTime;
			float percent = (stateTime - start) / PuckPulseTime;
			nonSmoothed = percent;
			percent = MathHelper.Clamp(percent, 0.0f, 1.0f);
			if (percent < 0.5f)
			{
				percent = 2 * percent;
			}
			else
			{
				percent = (0.5f - percent) * 2.0f + 1.0f;
			}
			// smoothstep
			smoothed = 3 * percent * percent - 2 * percent * percent * percent;
		}
		/// <summary>
		/// Clears the pucks, lets the snake and the Puck type read the same level file, and then
		/// reads stage size, background, listed pucks and generators. Width or Height missing from
		/// a file leaves the previous level's values in place.
		/// </summary>
		public void LoadLevel(string name)
		{
			// clear everything
			Pucks.Clear();

			string level = "Content/Levels/" + name + ".xml";

			// tell the subordinates to load
			TheSnake.LoadContent(level);
			// Puck.LoadContent is called on the type, not on an instance, with the level file
			// path.
			Puck.LoadContent(level);

			// load via XML
			using (XmlReader reader = XmlReader.Create(level))
			{
				reader.MoveToContent();
				reader.Read();
				while (!reader.EOF)
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "Width")
						{
							StageWidth = reader.ReadElementContentAsFloat();
						}
						else if (reader.Name == "Height")
						{
							StageHeight = reader.ReadElementContentAsFloat();
						}
						else if (reader.Name == "Background")
						{
							// The element's text is used as a content asset name.
							Background = Content.Load<Texture2D>(reader.ReadElementContentAsString());
						}
						else if (reader.Name == "Puck")
						{
							Puck newPuck = new Puck();
							newPuck.LoadFromXML(reader);
							Pucks.Add(newPuck);
						}
						else if (reader.Name == "Generator")
						{
							// GeneratePucks only moves between the element's attributes, so the
							// next pass takes the plain Read branch, which moves on.
							GeneratePucks(reader);
						}
						else
						{
							reader.Read();
						}
					}
					else
					{
						reader.Read();
					}
				}
			}

			// load random stuff
			HowToPlay1 = Content.Load<Texture2D>("HowToPlay1");
			HowToPlay2 = Content.Load<Texture2D>("HowToPlay2");
			MenuPlayTex = Content.Load<Texture2D>("TitlePlay");
			MenuHTPTex = Content.Load<Texture2D>("TitleHowToPlay");
		}
		/// <summary>
		/// Reads the generator's attributes and adds Count pucks placed around the stage centre,
		/// using a new Random for each call. Floats are parsed culture-invariant, while Count uses
		/// int.Parse with the current culture.
		/// </summary>
		public void GeneratePucks(XmlReader reader)
		{
			// read from xml
			Random r = new Random();
			reader.MoveToAttribute("Count");
			int count = int.Parse(reader.Value);
			reader.MoveToAttribute("Radius");
			float radius = float.Parse(reader.Value, CultureInfo.InvariantCulture);
			reader.MoveToAttribute("RadiusVar");
			float radiusVar = float.Parse(reader.Value, CultureInfo.InvariantCulture);
			reader.MoveToAttribute("SpreadRadius");
			float spreadRadius = float.Parse(reader.Value, CultureInfo.InvariantCulture);
			reader.MoveToAttribute("SpreadRadiusVar");
			float spreadRadiusVar = float.Parse(reader.Value, CultureInfo.InvariantCulture);
			reader.MoveToAttribute("JitterRadius");
			float jitterRadius = float.Parse(reader.Value, CultureInfo.InvariantCulture);

			// figure out by black and white by counting
			bool[] color = new bool[count];
			// Splits the colours exactly, ceil(count/2) true and floor(count/2) false, by drawing
			// without replacement. Each pick is true with probability (remaining true) /
			// (remaining total), so count 5 always gives 3 true and 2 false in random order.
			int black = (int)Math.Ceiling(count / 2.0);
			int white = (int)Math.Floor(count / 2.0);
			for (int i = 0; i < count; i++)
			{
				float roll = (float)r.NextDouble();
				if (roll < (float)black / (black + white))
				{
					color[i] = true;
					black--;
				}
				else
				{
					color[i] = false;
					white--;
				}
			}

			// spread them out with get list from random index
			int[] keys = new int[count];
			List<int> listOfKeys = new List<int>(count);
			for (int i = 0; i < count; i++)
			{
				listOfKeys.Add(i);
			}
			// Builds a random permutation of 0..count-1 by taking a random remaining key each
			// step; the check keeps the index below the list length.
			for (int i = 0; i < count; i++)
			{
				int index = (int)(r.NextDouble() * listOfKeys.Count);
				if (index == listOfKeys.Count)
				{
					index = 0;
				}
				keys[i] = listOfKeys[index];
				listOfKeys.RemoveAt(index);
			}

			

			// generate positions by sorting of the keys
			Vector2[] previousPucks = new Vector2[count];
			float[] previousRadii = new float[count];
			Vector2 center = new Vector2(StageWidth / 2, StageHeight / 2);
			for (int i = 0; i < count; i++)
			{
				// get the current angle
				float angle = (float)keys[i] / count * MathHelper.TwoPi;
				// Spacing radius, uniform in spreadRadius ± spreadRadiusVar; it only keeps pucks
				// apart during placement and is separate from the puck's drawn Radius.
				float currentRadius = spreadRadius - spreadRadiusVar + spreadRadiusVar * 2 * (float)r.NextDouble();

				// cast out a ray and see how close it can get before hitting the radii of previous pucks
				float largest = 0.0f;
				Vector2 largestPoint = center;
				for (int p = 0; p < i; p++)
				{
					// cast and see the first intersection
					Vector2 dir = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
					Vector2 point = center;
					float intersection = GetRayCircleIntersection(center, dir, previousPucks[p], previousRadii[p] + currentRadius, ref point);

					// keep the largest intersection
					if (intersection > largest)
					{
						largest = intersection;
						largestPoint = point;
					}
				}

				// find the radius. shift toward outside of circle by secondary jitter
				float radiusMult = radius - radiusVar + (float)r.NextDouble() * 2.0f * radiusVar;
				Vector2 finalPoint = largestPoint;
				// Every puck after the first is offset in a random direction by a distance uniform
				// in 0..jitterRadius.
				if (i > 0)
				{
					// create a circle that is within a subcircle
					float dispAngle = MathHelper.TwoPi * (float)r.NextDouble();
					float dispDist = jitterRadius * (float)r.NextDouble();
					finalPoint.X += (float)Math.Cos(dispAngle) * dispDist;
					finalPoint.Y += (float)Math.Sin(dispAngle) * dispDist;
				}

				// create a puck at that position
				Puck newPuck = new Puck();
				newPuck.Alignment = color[i];
				newPuck.Position = finalPoint;
				newPuck.Radius = radiusMult;
				Pucks.Add(newPuck);

				// Later pucks test their rays against this centre and spacing radius.
				previousPucks[i] = finalPoint;
				previousRadii[i] = currentRadius;
			}
		}
		/// <summary>
		/// Treats direction as unit length. Returns the distance along the ray to the far side of
		/// the circle and sets result to that point; it returns 0 and leaves result unchanged when
		/// the centre lies behind the origin or the ray misses. For example, origin (0,0),
		/// direction (1,0), centre (5,1), radius 3: distDir 5, perpendicular distance 1, and
		/// 3·sin(acos(1/3)) ≈ 2.83, giving about 7.83.
		/// </summary>
		public float GetRayCircleIntersection(Vector2 origin, Vector2 direction, Vector2 center, float radius, ref Vector2 result)
		{
			Vector2 toCenter = (center - origin);
			float distDir = Vector2.Dot(toCenter, direction);

			// check if it is behind or far away
			if (distDir < 0.0f)
			{
				return 0.0f;
			}

			Vector2 pointOnLine = origin + direction * distDir;
			float distFromCenter = (center - pointOnLine).Length();
			// check if ray does not hit
			if (distFromCenter > radius)
			{
				return 0.0f;
			}

			// if it passes through the center push out by the radius
			if (distFromCenter == 0.0f)
			{
				// When the ray runs exactly through the centre, the point returned is at distance
				// radius from the origin.
				result = origin + direction * radius;
				return radius;
			}

			// sin(acos(d / r)) · r equals √(r² − d²), the half chord from the closest point to the
			// circle's edge.
			float dispFromPointOnLine = (float)Math.Acos(distFromCenter / radius);
			float distDisp = distDir + (float)Math.Sin(dispFromPointOnLine) * radius;
			result = origin + direction * (distDisp);
			return distDisp;
		}
		/// <summary>
		/// Edits the existing file in place, so other elements such as Width, Height, Background
		/// and Generator are kept. It sets Speed and MaxLength, removes every Puck child of the
		/// root and writes one Puck per current puck. The root must be named Level, or confData is
		/// null and the call throws.
		/// </summary>
		public void SaveLevel(string filename)
		{
			XDocument doc = XDocument.Load(filename);
			var confData = doc.Element("Level");

			// save the snake
			confData.SetElementValue("Speed", TheSnake.MinSpeed);
			confData.SetElementValue("MaxLength", Trail.TileLength);

			// delete existing pucks
			XElement element = confData.Element("Puck");
			while (element != null)
			{
				element.Remove();
				element = confData.Element("Puck");
			}

			// save pucks
			foreach (Puck puck in Pucks)
			{
				confData.Add(new XElement("Puck",
					new XAttribute("Alignment", puck.Alignment),
					new XAttribute("Radius", puck.Radius),
					new XAttribute("StartPositionX", puck.Position.X),
					new XAttribute("StartPositionY", puck.Position.Y)
				));
			}

			doc.Save(filename);
		}

		#region Static Functions

		/// <summary>
		/// Uses one uniform scale so the stage fills StageFitToScreen of the limiting viewport
		/// dimension, then centres it. With an 800x800 viewport and a 40x40 stage the else branch
		/// gives scale 800 * 0.9 / 40 = 18 and offsets (800 - 720) / 2 = 40, so game point (20,20)
		/// maps to (400,400) and radius 1 to 18 pixels.
		/// </summary>
		public static void GameSpaceToScreenSpace(Vector2 gameSpace, float gameRadius, ref Vector2 screenSpace,
			ref float screenRadius)
		{
			float currentAspect = Graphics.GraphicsDevice.Viewport.AspectRatio;
			float stageAspect = StageWidth / StageHeight;

			// calculate scale to stay within array
			float scale = 1.0f;
			// too tall
			if (currentAspect > stageAspect)
			{
				scale = Graphics.GraphicsDevice.Viewport.Height * StageFitToScreen / StageHeight;
			}
			else
			{
				scale = Graphics.GraphicsDevice.Viewport.Width * StageFitToScreen / StageWidth;
			}

			// calculate offsets
			float offX = (Graphics.GraphicsDevice.Viewport.Width - StageWidth * scale) / 2;
			float offY = (Graphics.GraphicsDevice.Viewport.Height - StageHeight * scale) / 2;

			screenSpace.X = offX + gameSpace.X * scale;
			screenSpace.Y = offY + gameSpace.Y * scale;

			screenRadius = gameRadius * scale;
		}
		/// <summary>
		/// Inverse of GameSpaceToScreenSpace with the same scale and offsets; pixel (400,400) maps
		/// back to (400 - 40) / 18 = 20 on each axis.
		/// </summary>
		public static void ScreenSpaceToGameSpace(int screenX, int screenY, ref Vector2 gameSpace)
		{
			float currentAspect = Graphics.GraphicsDevice.Viewport.AspectRatio;
			float stageAspect = StageWidth / StageHeight;

			// calculate scale to stay within array
			float scale = 1.0f;
			// too tall
			if (currentAspect > stageAspect)
			{
				scale = Graphics.GraphicsDevice.Viewport.Height * StageFitToScreen / StageHeight;
			}
			else
			{
				scale = Graphics.GraphicsDevice.Viewport.Width * StageFitToScreen / StageWidth;
			}

			// calculate offsets
			float offX = (Graphics.GraphicsDevice.Viewport.Width - StageWidth * scale) / 2;
			float offY = (Graphics.GraphicsDevice.Viewport.Height - StageHeight * scale) / 2;

			gameSpace.X = (screenX - offX) / scale;
			gameSpace.Y = (screenY - offY) / scale;
		}

		#endregion
	}
}
