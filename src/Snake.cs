/*
 * Player-controlled snake that is set up from a level XML file, then runs a small state machine in
 * Update: it waits for a fresh left click to set the start point, waits for a drag to pick the
 * start direction, then steers toward the mouse or left thumbstick with a capped turn rate. While
 * moving it feeds the Trail, pushes overlapping pucks away and flips its alignment on right click.
 * Draw sends the camera matrices and alignment flash to the trail effect and draws each active
 * tail chunk. CheckForClosed reports when the path returns to the start zone after enough travel.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml;

namespace Slither
{
    public class Snake
    {
        public Vector2 Position;
        public Vector2 Direction;
        public Vector2 Velocity;
        /// <summary>
        /// Total path length moved since LoadContent; sent to the trail shader as LeadDistance and
        /// compared with MinTravelDistance.
        /// </summary>
        public float Distance;
        public float Radius = 1;

        public Texture2D Head;
        public Effect HeadEffect;
        public Trail Tail = new Trail();
        public Texture2D Origin;

        public Matrix View = Matrix.Identity;
        public Matrix Projection = Matrix.Identity;
        /// <summary>
        /// The start-zone sprite is drawn at this multiple of TailEndZone, so it looks larger than
        /// the real closing radius.
        /// </summary>
        public float TailEndZoneVisualScale = 1.2f;

        public float MaxSpeed;
        public float MouseLeadModifier;

        /// <summary>
        /// Start time of the alignment flash read by GetAlignmentDrawParameters; the click time
        /// below only gates the right-click cooldown.
        /// </summary>
        public float LastAlignmentChangeStartTime;
        public float LastAlignmentChangeClickTime;
        /// <summary>
        /// Only when true does Update move pucks out of the head's circle.
        /// </summary>
        public bool CanPushPucks;

        /// <summary>
        /// Resets the start state, reads tuning values from the level's child elements, then builds
        /// the camera and the tail; the element named Speed sets MinSpeed.
        /// </summary>
        public void LoadContent(string filename)
        {
            HasStarted = false;

            // we set this to true so that a click on the edit form's Apply button
            // doesn't cause the snake to start drawing.
            PrevMouseState = true;

            using (XmlReader reader = XmlReader.Create(filename))
            {
                reader.MoveToContent();
                reader.Read();

                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Speed")
                            MinSpeed = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "MaxSpeed")
                            MaxSpeed = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "TurnRadius")
                            MinTurnRadius = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "Radius")
                            Radius = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "OriginTexture")
                            Origin = SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
                        else if (reader.Name == "StartPositionX")
                            Position.X = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "StartPositionY")
                            Position.Y = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "StartDirectionX")
                        {
                            Direction.X = reader.ReadElementContentAsFloat();
                            // Velocity starts as the raw direction, not scaled by speed; Update
                            // overwrites it once the snake moves.
                            Velocity.X = Direction.X;
                        }
                        else if (reader.Name == "StartDirectionY")
                        {
                            Direction.Y = reader.ReadElementContentAsFloat();
                            Velocity.Y = Direction.Y;
                        }
                        else
                            reader.Read();
                    }
                    else
                        reader.Read();
                }
            }

            // don't allow the max speed to be less than the min speed.
            MaxSpeed = Math.Max(MaxSpeed, MinSpeed);

            // Both matrices depend on the stage size and the current viewport, and are needed by
            // Draw.
            UpdateProjection(SlitherGame.StageWidth, SlitherGame.StageHeight);
            UpdateView(SlitherGame.StageWidth, SlitherGame.StageHeight);
            // The tail reads its own settings from the same file before being placed at the
            // snake's position.
            Tail.LoadContent(filename);

            Tail.SetStartingPos(this);
            Distance = 0;
        }

        /// <summary>
        /// Fits the stage into the viewport without stretching: the stage's limiting side sets the
        /// view size and the other side follows the viewport ratio. For a 16:9 viewport and a 40 by
        /// 30 stage, the viewport is wider, so height is 30 / StageFitToScreen and width is that
        /// height times about 1.78.
        /// </summary>
        public void UpdateProjection(float stageWidth, float stageHeight)
        {
            float viewportAspectRatio = SlitherGame.Graphics.GraphicsDevice.Viewport.AspectRatio;
            float aspectRatio = stageWidth / stageHeight;

            float projWidth = 1;
            float projHeight = 1;

            if (viewportAspectRatio > aspectRatio)
            {
                projHeight = SlitherGame.StageHeight / SlitherGame.StageFitToScreen;
                projWidth = projHeight * viewportAspectRatio;
            }
            else
            {
                projWidth = SlitherGame.StageWidth / SlitherGame.StageFitToScreen;
                projHeight = projWidth / viewportAspectRatio;
            }

            // The camera sits one unit from the z = 0 plane, which lies between the near 0.5 and
            // far 2 planes.
            Projection = Matrix.CreateOrthographic(projWidth, projHeight, 0.5f, 2f);
        }

        /// <summary>
        /// Puts the camera one unit along -Z, centred over the stage and looking at z = 0; up is -Y
        /// so game Y grows downward on screen, matching screen coordinates.
        /// </summary>
        public void UpdateView(float stageWidth, float stageHeight)
        {
            float halfWidth = stageWidth / 2;
            float halfHeight = stageHeight / 2;

            Vector3 cameraPosition = -Vector3.UnitZ;
            Vector3 cameraTargetPosition = Vector3.Zero;
            Vector3 upDirection = -Vector3.UnitY;
            cameraPosition.X += halfWidth;
            cameraPosition.Y += halfHeight;
            cameraTargetPosition.X += halfWidth;
            cameraTargetPosition.Y += halfHeight;
            View = Matrix.CreateLookAt(cameraPosition, cameraTargetPosition, upDirection);
        }

        /// <summary>
        /// Mouse steering values measured in screen pixels, since GetDesiredDirectionAndSpeed
        /// compares them with screen distances.
        /// </summary>
        public float MinMouseDeadZone = 50;
        public float MaxMouseDeadZone = 100;
        public float MinSpeed = 20;
        public float MouseSpeedMinDistance = 5;
        public float MouseSpeedDistance = 200;

        public bool Alignment = true;
        public float AlignmentChangeDuration = 0.5f;
        public float AlignmentChangeCooldown = 1f; // cooldown after clicking on a puck to flip alignment

        /// <summary>
        /// Before HasStarted only a start click is watched; while GettingStartDir only the drag
        /// direction; afterwards the snake steers and moves. Each waiting branch returns early, so
        /// no movement happens in the same frame.
        /// </summary>
        public void Update(bool editorMode)
        {
            MouseState mouseState = Mouse.GetState();

            //if the snake has not been started, then we just wait until the left mouse
            //button is pressed, which signifies the start of the game!
            if (!HasStarted)
            {
                // Rising edge only: PrevMouseState starts true, so a button already held when the
                // level loads does not start the snake.
                bool pressed = !PrevMouseState && mouseState.LeftButton == ButtonState.Pressed;
                if (pressed)
                {
                    Vector2 startingPos = Vector2.Zero;
                    SlitherGame.ScreenSpaceToGameSpace(mouseState.X, mouseState.Y, ref startingPos);

                    StartPos = startingPos;
                    Position = StartPos;
                    HasStarted = true;
                    GettingStartDir = true;
                    Tail.SetStartingPos(this);

                    return;
                }

                PrevMouseState = mouseState.LeftButton == ButtonState.Pressed;
                return;
            }

            // The cursor must move more than about 0.32 game units (the square root of
            // MouseMinStartDistanceSquared) from the start point to set the heading; releasing
            // before that cancels back to waiting and clears the tail.
            if (GettingStartDir)
            {
                Vector2 startDir = Vector2.Zero;
                SlitherGame.ScreenSpaceToGameSpace(mouseState.X, mouseState.Y, ref startDir);

                Vector2 delta = startDir - StartPos;

                if (delta.LengthSquared() > MouseMinStartDistanceSquared)
                {
                    Direction = delta;
                    Direction.Normalize();
                    Velocity = Direction;

                    GettingStartDir = false;

                    return;
                }

                bool released = PrevMouseState && mouseState.LeftButton == ButtonState.Released;
                if (released)
                {
                    HasStarted = false;
                    Tail.Reset();
                    return;
                }

                PrevMouseState = mouseState.LeftButton == ButtonState.Pressed;

                return;
            }

            float dt = (float)SlitherGame.Time.ElapsedGameTime.TotalSeconds;

            //how far along the XY plane is the lead segment facing?
            float dirAngle = (float)Math.Atan2(Direction.Y, Direction.X);
            // Maps Atan2's range of -π to π into 0 to 2π, for example -π/2 becomes 3π/2.
            dirAngle = (dirAngle + MathHelper.TwoPi) % MathHelper.TwoPi;

            Vector2 desiredDir = GetDesiredDirectionAndSpeed(ref Speed);

            // Too small an input keeps the current heading; with the mouse, a very short blended
            // vector also counts as none.
            if (desiredDir.Length() <= DeadZone)
                desiredDir = Direction;

            // Outside the stage the offending axis is forced back inward before normalizing, so
            // heading (0.6, 0.8) at X < 0 becomes (1, 0.8), about (0.78, 0.62); the turn cap still
            // smooths the return.
            if (Position.X < 0)
                desiredDir.X = 1;
            else if (Position.X > SlitherGame.StageWidth)
                desiredDir.X = -1;
            
            if (Position.Y < 0)
                desiredDir.Y = 1;
            else if (Position.Y > SlitherGame.StageHeight)
                desiredDir.Y = -1;

            desiredDir.Normalize();

            if (!editorMode)
            {
                //how far along the XY plane is the desired direction facing?
                float desiredAngle = (float)Math.Atan2(desiredDir.Y, desiredDir.X);
                desiredAngle = (desiredAngle + MathHelper.TwoPi) % MathHelper.TwoPi;

                // Wraps the difference to the shorter way round: desired 0.1 and current 6.2 give
                // -6.1, which becomes about +0.18.
                float diff = desiredAngle - dirAngle;
                if (diff > MathHelper.Pi)
                    diff -= MathHelper.TwoPi;
                if (diff < -MathHelper.Pi)
                    diff += MathHelper.TwoPi;

                // The turn per frame is capped at Speed * dt / MinTurnRadius radians, the turn
                // rate of a circle of that radius.
                float maxDeltaAngle = Speed * dt / MinTurnRadius;
                // With Speed 20, dt 1/60 and MinTurnRadius 2 the cap is about 0.167 radians per
                // frame.
                diff = Math.Min(maxDeltaAngle, Math.Max(-maxDeltaAngle, diff));

                float finalAngle = dirAngle + diff;

                Direction.X = (float)Math.Cos(finalAngle);
                Direction.Y = (float)Math.Sin(finalAngle);

                Velocity = Direction * Speed;
            }
            else
            {
                // In editor mode the heading snaps without a turn limit and speed scales with
                // thumbstick deflection, so a stick at rest leaves the snake still.
                Direction = desiredDir;
                Velocity = Direction * Speed * GamePad.GetState(PlayerIndex.One).ThumbSticks.Left.Length();
            }

            Vector2 posDelta = Velocity * dt;

            Position += posDelta;
            Distance += posDelta.Length();

            // The tail is updated after moving so it reaches the new head position.
            Tail.Update(this);

            if (editorMode)
                return;

            if (CanPushPucks)
            {
                // Each overlapping puck is pushed along the line between centres until the circles
                // just touch: radii 1 and 1 at distance 1.5 move the puck 0.5 further out.
                foreach (Puck puck in SlitherGame.Instance.Pucks)
                {
                    // distance between puck and snake
                    Vector2 pdist = puck.Position - Position;

                    // length of ^
                    float pdistLength = pdist.Length();

                    // skip to the next puck if snake too far away
                    if (pdistLength > Radius + puck.Radius)
                        continue;

                    // else move puck to just outside snake
                    float distToMove = Radius + puck.Radius - pdistLength;
                    pdist.Normalize();
                    puck.Position += pdist * distToMove;
                }
            }

            // allows puck to change from good to bad in-game
            float currTime = (float)SlitherGame.Time.TotalGameTime.TotalSeconds;
            // A press flips alignment once, then again every AlignmentChangeCooldown seconds while
            // held; releasing clears the click time so the next press flips at once.
            if (mouseState.RightButton == ButtonState.Pressed && currTime > (LastAlignmentChangeClickTime + AlignmentChangeCooldown))
            {
                LastAlignmentChangeStartTime = currTime;
                LastAlignmentChangeClickTime = currTime;
                Alignment = !Alignment;
            }

            if (mouseState.RightButton == ButtonState.Released)
                LastAlignmentChangeClickTime = 0;
        }

        /// <summary>
        /// True only when the left button is up, the snake has started, the head is within
        /// TailEndZone of StartPos and at least MinTravelDistance has been covered.
        /// </summary>
        public bool CheckForClosed()
        {
            bool releasedMouse = Mouse.GetState().LeftButton == ButtonState.Released;
            bool withinEndZone = (Position - StartPos).Length() <= TailEndZone;
            bool farEnough = Distance >= MinTravelDistance;

            if (releasedMouse && HasStarted && withinEndZone)
                return farEnough;

            return false;
        }

        /// <summary>
        /// Works in screen pixels, aiming from a point MouseLeadModifier units behind the head. The
        /// mouse direction is blended with the current heading: t is the forward dot product raised
        /// by how far the mouse lies past MinMouseDeadZone, reaching 1 at MaxMouseDeadZone. Speed
        /// rises from MinSpeed by cursor distance: at 102.5 pixels the fraction is 97.5 / 195 =
        /// 0.5, so with t 1 and MaxSpeed 40 the speed is 30.
        /// </summary>
        private Vector2 GetDesiredDirectionAndSpeed(ref float speed)
        {
            Vector2 desiredDir = Vector2.Zero;

            if (Mouse.GetState().LeftButton == ButtonState.Pressed)
            {
                MouseState ms = Mouse.GetState();
                Vector2 mousePos = new Vector2(ms.X, ms.Y);

                float leadScale = 1;
                Vector2 leadPos = Position - Direction * MouseLeadModifier;
                SlitherGame.GameSpaceToScreenSpace(leadPos, Radius, ref leadPos, ref leadScale);

                desiredDir = mousePos - leadPos;

                float desiredDistance = desiredDir.Length();

                // Inside DeadZone the short raw vector is returned and speed is left unchanged, so
                // Update keeps the heading.
                if (desiredDistance < DeadZone)
                    return desiredDir;

                desiredDir.Normalize();

                float reverseModifier = Vector2.Dot(desiredDir, Direction);
                float t = MathHelper.Clamp(reverseModifier, 0, 1);

                float distanceModifier = MathHelper.Clamp((desiredDistance - MinMouseDeadZone) / (MaxMouseDeadZone - MinMouseDeadZone), 0, 1);
                t = MathHelper.Clamp(t + distanceModifier, 0, 1);

                desiredDir = t * desiredDir + (1 - t) * Direction;

                float distFromStart = desiredDistance - MouseSpeedMinDistance;
                float relDistFromStart = distFromStart / (MouseSpeedDistance - MouseSpeedMinDistance);
                relDistFromStart = MathHelper.Clamp(relDistFromStart, 0, 1);

                speed = MinSpeed + relDistFromStart * t * (MaxSpeed - MinSpeed);
            }
            else
            {
                // Without the left button the thumbstick steers at MinSpeed; stick up is positive
                // Y while game Y grows downward, hence the flip.
                desiredDir = GamePad.GetState(PlayerIndex.One).ThumbSticks.Left;
                // invert up y input
                desiredDir.Y = -desiredDir.Y;

                speed = MinSpeed;
            }

            return desiredDir;
        }

        /// <summary>
        /// Left-button state from the previous frame, used for press and release edges.
        /// </summary>
        public bool PrevMouseState = true;

        public float MinTurnRadius = 2;
        public float DeadZone = .1f;
        public float TailEndZone = 2;
        public float MinTravelDistance = 10;
        public float TailBiteSize = 1;
        public float Speed = 20;

        public Vector2 StartPos;
        public bool HasStarted = false;

        public float MouseMinStartDistanceSquared = .1f;
        public bool GettingStartDir = false;

        /// <summary>
        /// Draws nothing before the start click; the trail effect's parameters and pass are set
        /// once, then shared by every chunk.
        /// </summary>
        public void Draw()
        {
            if (!HasStarted)
                return;

            Trail.TrailEffect.Parameters["World"].SetValue(Matrix.Identity);
            Trail.TrailEffect.Parameters["View"].SetValue(View);
            Trail.TrailEffect.Parameters["Projection"].SetValue(Projection);
            Trail.TrailEffect.Parameters["TrailLength"].SetValue(Trail.MaxLength);
            Trail.TrailEffect.Parameters["SegmentLength"].SetValue(Trail.TileLength);
            Trail.TrailEffect.Parameters["LeadDistance"].SetValue(Distance);

            Vector4 addColor = Vector4.Zero;
            float uvDirectionModifier = 1;
            GetAlignmentDrawParameters(ref addColor, ref uvDirectionModifier);

            Trail.TrailEffect.Parameters["AddColor"].SetValue(addColor);
            Trail.TrailEffect.Parameters["UVFlip"].SetValue(uvDirectionModifier);

            Trail.TrailEffect.CurrentTechnique.Passes[0].Apply();

            foreach (Trail.Chunk chunk in Tail.Chunks)
            {
                if (chunk.Active)
                {
                    // A full chunk has SegmentsPerChunk segments, each needing one more vertex
                    // pair and two triangles: 16 segments use 34 vertices and 32 triangles. The
                    // current chunk stops after CurrentSegment + 1 segments, so CurrentSegment 3
                    // gives 10 vertices and 8 triangles.
                    int vertexCount = (Trail.SegmentsPerChunk + 1) * 2;
                    int primitiveCount = Trail.SegmentsPerChunk * 2;

                    if (chunk.Current)
                    {
                        vertexCount = (Tail.CurrentSegment + 2) * 2;
                        primitiveCount = (Tail.CurrentSegment + 1) * 2;
                    }

                    SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        chunk.VertexData,
                        0,
                        vertexCount,
                        Trail.TrailIndices,
                        0,
                        primitiveCount,
                        Trail.TrailDec
                    );
                }
            }

            DrawSprites();
        }

        /// <summary>
        /// Plays a flash over AlignmentChangeDuration: the first half brightens with the old
        /// texture direction, the second half fades with the new one, so the flip happens at full
        /// brightness. At 0.125 of 0.5 seconds lerp is 0.25, doubled to 0.5, and smoothed to 0.5;
        /// once the duration has passed it ends at 0, with uvFlip 1 for true alignment.
        /// </summary>
        public void GetAlignmentDrawParameters(ref Vector4 addColor, ref float uvFlip)
        {
            float currentTime = (float)SlitherGame.Time.TotalGameTime.TotalSeconds;
            float lerp = (currentTime - LastAlignmentChangeStartTime) / AlignmentChangeDuration;
            lerp = MathHelper.Clamp(lerp, 0, 1);

            if (lerp < .5f)
            {
                if (Alignment)
                    uvFlip = -1;
                else
                    uvFlip = 1;

                // speed up lerp
                lerp *= 2;
            }
            else
            {
                if (Alignment)
                    uvFlip = 1;
                else
                    uvFlip = -1;

                lerp = 2 - lerp * 2;
            }

            // ease out
            lerp = 3 * lerp * lerp - 2 * lerp * lerp * lerp;

            addColor = lerp * Vector4.One;

            // Alpha is left out so the flash only brightens colour.
            addColor.W = 0;
        }

        /// <summary>
        /// Draws the start zone additively around StartPos, sized like Puck's sprites so its width
        /// spans the scaled zone diameter.
        /// </summary>
        public void DrawSprites()
        {
            Vector2 origin;
            float screenScale = 1;

            SlitherGame.Sprites.Begin(SpriteSortMode.BackToFront, BlendState.Additive);

            Vector2 startScreenPos = Vector2.Zero;
            SlitherGame.GameSpaceToScreenSpace(StartPos, TailEndZone * TailEndZoneVisualScale, ref startScreenPos, ref screenScale);

            screenScale = screenScale * 2 / Origin.Width;
            origin.X = Origin.Width / 2f;
            origin.Y = Origin.Height / 2f;
            SlitherGame.Sprites.Draw(Origin, startScreenPos, null, Color.White, 0, origin, screenScale, SpriteEffects.None, 0);

            SlitherGame.Sprites.End();
        }
    }
}
