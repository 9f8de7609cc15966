/*
 * Steers a snake head from mouse or gamepad input, moves it with a per-update turn limit, pushes
 * pucks out of its way, and draws its trail and head. LoadContent reads tuning values from an XML
 * file, builds the camera matrices, then gives the same file to Tail. Each Update asks
 * GetDesiredDirectionAndSpeed for a heading and a new Speed, turns Direction toward that heading,
 * moves Position and adds the step length to Distance. Draw feeds View, Projection and Distance to
 * the shared trail effect and renders the active trail chunks. DrawSprites is a sprite-batch
 * alternative that draws the trail points and the head. Stage size, time, input mapping and
 * graphics come from static SlitherGame members.
 */
#region Using Directives

using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml;

#endregion

namespace Slither
{
    public class OldSnake
    {
        /// <summary>
        /// Head centre in stage units, where (0,0) is the top-left of the stage.
        /// </summary>
        public Vector2 Position;
        /// <summary>
        /// Direction is the facing used for turning; Velocity is Direction times Speed after each
        /// Update.
        /// </summary>
        public Vector2 Direction, Velocity;
        /// <summary>
        /// Total path length travelled, which Draw sends to the trail shader as LeadDistance.
        /// </summary>
        public float Distance;
        public float Radius = 1;

        public Trail Tail = new Trail();
        public Matrix View = Matrix.Identity, Projection = Matrix.Identity;
        public Texture2D Head;
        public Effect HeadEffect;

        /// <summary>
        /// Raised to at least MinSpeed after loading, so the mouse speed ramp never runs downward.
        /// </summary>
        public float MaxSpeed;
        /// <summary>
        /// Moves the point the mouse is measured from backward along Direction by this many units;
        /// 0 measures from the head itself.
        /// </summary>
        public float MouseLeadModifier = 0.0f;
        /// <summary>
        /// Overwritten on every Update through the ref argument of GetDesiredDirectionAndSpeed.
        /// </summary>
        public float Speed = 20.0f;
        /// <summary>
        /// Radians per Update call; the turn is not scaled by elapsed time.
        /// </summary>
        public float MaxTurnRate = 0.10f;
        public float DeadZone = 0.1f;
        public float TailEndZone = 5.0f;
        public float TailEndZoneBuffer = 0.0f;
        public float TailBiteSize = 1.0f;
        /// <summary>
        /// Cursor distance in screen units below which a cursor behind the head is partly blended
        /// back toward Direction.
        /// </summary>
        public float MouseDeadZone = 100.0f;
        public float MinSpeed = 20.0f;
        public float MouseSpeedMinDistance = 5.0f;
        public float MouseSpeedDistance = 200.0f;

        public bool CanPushPucks = false;

        public void LoadContent(string filename)
        {
            // Each ReadElementContentAs call moves the reader past its element, so every other
            // branch must call Read, or the loop would never advance.
            using (XmlReader reader = XmlReader.Create(filename))
            {
                reader.MoveToContent();
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "Speed")
                        {
                            // The XML "Speed" value sets MinSpeed; Speed itself picks it up on the
                            // first Update.
                            MinSpeed = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "MaxSpeed")
                        {
                            MaxSpeed = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "TurnRate")
                        {
                            MaxTurnRate = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "Radius")
                        {
                            Radius = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "HeadTexture")
                        {
                            // The element text is used as an asset name for the shared content
                            // manager.
                            Head = SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
                        }
                        else if (reader.Name == "StartPositionX")
                        {
                            Position.X = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "StartPositionY")
                        {
                            Position.Y = reader.ReadElementContentAsFloat();
                        }
                        else if (reader.Name == "StartDirectionX")
                        {
                            Direction.X = reader.ReadElementContentAsFloat();
                            // Velocity holds the raw start direction until the first Update scales
                            // it by Speed.
                            Velocity.X = Direction.X;
                        }
                        else if (reader.Name == "StartDirectionY")
                        {
                            Direction.Y = reader.ReadElementContentAsFloat();
                            Velocity.Y = Direction.Y;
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

            // When MaxSpeed is missing it stays 0 and becomes MinSpeed, so the mouse speed ramp is
            // flat.
            MaxSpeed = Math.Max(MaxSpeed, MinSpeed);
            
            // Create camera.
            UpdateProjection(SlitherGame.StageWidth, SlitherGame.StageHeight);
            UpdateView(SlitherGame.StageWidth, SlitherGame.StageHeight);

            // The trail reads its own settings from the same file.
            Tail.LoadContent(filename);
        }

        /// <summary>
        /// Sizes the orthographic view so the stage fills the viewport with its aspect kept: for an
        /// 800x600 stage on a 16:9 viewport, height is 600 and width is about 1067. The aspect
        /// ratio uses the parameters, but the sizes come from SlitherGame's stage fields.
        /// </summary>
        public void UpdateProjection(float stageWidth, float stageHeight)
        {
            // Create 2d renderer with 0,0 being top left.
            float viewportRatio = SlitherGame.Graphics.GraphicsDevice.Viewport.AspectRatio;
            float gameRatio = stageWidth / stageHeight;
            float width = 1;
            float height = 1;
            if (viewportRatio > gameRatio)
            {
                height = SlitherGame.StageHeight;
                width = height * viewportRatio;
            }
            else
            {
                width = SlitherGame.StageWidth;
                height = width / viewportRatio;
            }
            // The camera sits one unit from the z=0 plane, so near 0.5 and far 2.0 bracket it.
            Projection = Matrix.CreateOrthographic(width, height, 0.5f, 2.0f);
        }

        /// <summary>
        /// Centres the camera over the stage middle, one unit along -Z; an up vector of -Y makes Y
        /// grow downward on screen.
        /// </summary>
        public void UpdateView(float stageWidth, float stageHeight)
        {
            float viewportOffsetX = stageWidth / 2.0f;
            float viewportOffsetY = stageHeight / 2.0f;

            Vector3 cameraPos = Vector3.UnitZ * -1;
            Vector3 cameraLookAt = Vector3.Zero;
            Vector3 cameraUp = Vector3.UnitY * -1;

            cameraPos.X = cameraPos.X + viewportOffsetX;
            cameraPos.Y = cameraPos.Y + viewportOffsetY;
            cameraLookAt.X = cameraLookAt.X + viewportOffsetX;
            cameraLookAt.Y = cameraLookAt.Y + viewportOffsetY;
            View = Matrix.CreateLookAt(cameraPos, cameraLookAt, cameraUp);
        }

        public void Update(bool editorMode)
        {
            // game time in seconds since last update.
            float gameTime = (float)SlitherGame.Time.ElapsedGameTime.TotalSeconds;

            // normalize the angle to snake is going in to 
            // the range of 0 to TWO_PI
            float oldAngle = (float)Math.Atan2(
                Direction.Y, Direction.X);
            // Atan2 returns -π to π; adding 2π and taking the remainder maps that to [0, 2π).
            oldAngle = (oldAngle + MathHelper.TwoPi) % MathHelper.TwoPi;

            // if the angle of the display stick exceeds the deadzone, 
            // set the snake's direction to point towards that angle.
            Vector2 desiredDirection = GetDesiredDirectionAndSpeed(ref Speed);
            // A stick inside the dead zone, or a mouse blend that cancels out, keeps the current
            // heading.
            if (desiredDirection.Length() <= DeadZone)
            {
                desiredDirection = Direction;
            }


            // Clamp direction to avoid snake facing out of bounds.
            if (Position.X < 0)
            {
                // Outside the stage edge, that component is forced back inward and the other one
                // is kept. Normalizing afterwards sets the final mix.
                desiredDirection.X = 1;
            }
            else if (Position.X > SlitherGame.StageWidth)
            {
                desiredDirection.X = -1;
            }

            if (Position.Y < 0)
            {
                desiredDirection.Y = 1;
            }
            else if (Position.Y > SlitherGame.StageHeight)
            {
                desiredDirection.Y = -1;
            }

            desiredDirection.Normalize();

            if (!editorMode)
            {
                // normalize the angle of the snake's movement
                float desiredAngle = (float)Math.Atan2(
                    desiredDirection.Y, desiredDirection.X);
                desiredAngle = (desiredAngle + MathHelper.TwoPi) % MathHelper.TwoPi;

                //find the difference in the angle we're facing and the angle we
                //WANT to be facing
                var difference = desiredAngle - oldAngle;

                //if the difference is greater than +/- PI(moving more than half a 
                //circle away), add or subtract TWO_PI 
                if (difference > MathHelper.Pi) difference -= MathHelper.TwoPi;
                // Takes the short way round: from 0.1 to 6.2 rad the raw difference is 6.1, which
                // becomes about -0.18.
                if (difference < -MathHelper.Pi) difference += MathHelper.TwoPi;

                // constrain the total turn to the max turn.  
                difference = Math.Min(MaxTurnRate,
                                Math.Max(-MaxTurnRate, difference));

                //add the difference to the current angle and set the snake 
                //to that new angle
                var finalAngle = oldAngle + difference;
                // After clamping, a 90° request (1.571 rad) with MaxTurnRate 0.10 turns only 0.10
                // rad this call.
                Direction.X = (float)Math.Cos(finalAngle);
                Direction.Y = (float)Math.Sin(finalAngle);
            }
            else
            {
                // Editor mode snaps straight to the desired heading, with no turn limit.
                Direction = desiredDirection;
            }

            if (!editorMode)
            {
                Velocity = Direction * Speed;
            }
            else
            {
                // In editor mode speed scales with stick deflection, so a released stick gives
                // zero motion.
                Velocity = Direction * Speed *
                    GamePad.GetState(PlayerIndex.One).ThumbSticks.Left.Length();
            }

            // Use velocity to determine new position, and compute tail distance.
            var motion = Velocity * gameTime;
            Position += motion;
            // Grows by path length whatever the heading, so the shader sees a steadily increasing
            // lead distance.
            Distance += motion.Length();
            
            if (editorMode)
            {
                // Editor mode skips puck pushing.
                return;
            }

            // Check if we hit any of the pucks
            if (CanPushPucks)
            {
                foreach (var puck in SlitherGame.Instance.Pucks)
                {
                    var direction = puck.Position - Position;
                    var distance = direction.Length();
                    // A puck counts as hit only when the centre distance is no more than the sum
                    // of the radii.
                    if (distance > this.Radius + puck.Radius)
                    {
                        continue;
                    }

                    // Moves the puck out along the line between centres until the two just touch:
                    // radii 1 and 2 at distance 2.5 push it 0.5. The snake itself does not move.
                    var pushDistance = this.Radius + puck.Radius - distance;
                    direction.Normalize();
                    puck.Position += direction * pushDistance;
                }
            }
        }

        public bool CheckForClosed()
        {
            // The third argument is (TileLength - TailEndZone) / TileLength, e.g. 0.95 for
            // TileLength 100 and TailEndZone 5, with 1.0 as the fourth.
            return Tail.Pick(ref Position, TailBiteSize,
                (Trail.TileLength - (TailEndZone)) / Trail.TileLength,
                1.0f);
        }

        public void Draw()
        {
            Trail.TrailEffect.Parameters["World"].SetValue(Matrix.Identity);
            Trail.TrailEffect.Parameters["View"].SetValue(View);
            Trail.TrailEffect.Parameters["Projection"].SetValue(Projection);

            Trail.TrailEffect.Parameters["TrailLength"].SetValue(Trail.TileLength);
            Trail.TrailEffect.Parameters["LeadDistance"].SetValue(Distance);

            // The first pass is applied once and then serves every chunk drawn below.
            Trail.TrailEffect.CurrentTechnique.Passes[0].Apply();
            foreach (Trail.Chunk chunk in Tail.Chunks)
            {
                if (!chunk.Active)
                {
                    continue;
                }

                // A full chunk has SegmentsPerChunk quads, each two triangles: 16 segments need 34
                // vertices and 32 triangles.
                int vertexCount = (Trail.SegmentsPerChunk + 1) * 2;
                int primitiveCount = Trail.SegmentsPerChunk * 2;
                if (chunk.Current)
                {
                    // The chunk still being built draws CurrentSegment + 1 segments; for
                    // CurrentSegment 3 that is 10 vertices and 8 triangles.
                    vertexCount = (Tail.CurrentSegment + 2) * 2;
                    primitiveCount = (Tail.CurrentSegment + 1) * 2;
                }

                SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives(
                    PrimitiveType.TriangleList,
                    chunk.VertexData, 0, vertexCount,
                    Trail.TrailIndices, 0, primitiveCount,
                    Trail.TrailDec);
            }
        }

        /// <summary>
        /// Draws one rotated sprite per trail point, then the head, all inside one sprite batch.
        /// </summary>
        public void DrawSprites()
        {
            Vector2 origin;
            float angle = 0;
            float scale = 1;

            SlitherGame.Sprites.Begin();

            foreach (Trail.Chunk chunk in Tail.Chunks)
            {
                if (!chunk.Active)
                {
                    continue;
                }

                // Each sprite reads Points[i + 1] for its angle, so the loop stops one point
                // before the last filled point.
                int segments = Trail.SegmentsPerChunk;
                if (chunk.Current)
                {
                    segments = Tail.CurrentSegment;
                }

                for (int i = 0; i < segments; i++)
                {
                    var tailPosition = new Vector2(chunk.Points[i].X, chunk.Points[i].Y);
                    Vector2 origPosition = Vector2.Zero;
                    SlitherGame.GameSpaceToScreenSpace(tailPosition, 1.0f,
                        ref origPosition, ref scale);
                    // Dividing by the texture width makes the drawn size independent of the
                    // texture's resolution.
                    scale *= 2.0f / Trail.TrailTexture.Width;
                    origin.X = Trail.TrailTexture.Width / 2.0f;
                    origin.Y = Trail.TrailTexture.Height / 2.0f;

                    var nextSegX = chunk.Points[i + 1].X - tailPosition.X;
                    var nextSegY = chunk.Points[i + 1].Y - tailPosition.Y;
                    angle = (float)Math.Atan2(nextSegY, nextSegX);

                    SlitherGame.Sprites.Draw(Trail.TrailTexture,
                        origPosition,
                        null, Color.White,
                        angle, origin, scale,
                        SpriteEffects.None, 0.0f);
                }
            }

            Vector2 headPosition = Vector2.Zero;
            SlitherGame.GameSpaceToScreenSpace(Position, this.Radius,
                ref headPosition, ref scale);
            scale *= 2.0f / Head.Width;
            origin.X = Head.Width / 2.0f;
            origin.Y = Head.Height / 2.0f;
            // The head sprite is rotated to the current facing.
            angle = (float)Math.Atan2(Direction.Y, Direction.X);

            SlitherGame.Sprites.Draw(Head,
                headPosition,
                null, Color.White,
                angle, origin, scale,
                SpriteEffects.None, 0.0f);

            SlitherGame.Sprites.End();
        }

        /// <summary>
        /// With the left mouse button held, aims from the head's screen position toward the cursor
        /// and ramps speed with cursor distance. Otherwise it uses the left stick at MinSpeed.
        /// </summary>
        private Vector2 GetDesiredDirectionAndSpeed(ref float speed)
        {
            var desiredDirection = Vector2.Zero;

            var mouseState = Mouse.GetState();
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                var mousePosition = new Vector2(mouseState.X, mouseState.Y);
                Vector2 screenPosition = Vector2.Zero;
                float scale = 1.0f;
                var computedPosition = Position - (Direction * MouseLeadModifier);
                SlitherGame.GameSpaceToScreenSpace(computedPosition, Radius,
                    ref screenPosition, ref scale);

                desiredDirection = mousePosition - screenPosition;
                var mouseDistance = desiredDirection.Length();
                desiredDirection.Normalize();

                // aimWeight is 2 for a cursor straight ahead, 1 at a right angle and 0 straight
                // behind, clamped into [minAngleModifier, 1]. With MouseDeadZone 100, a cursor 50
                // behind gives weight 0.5, so the blend is 0.5·(-Direction) + 0.5·Direction, a
                // zero vector, and Update keeps the old heading.
                var aimWeight = 1 + Vector2.Dot(desiredDirection, Direction);
                var minAngleModifier = MathHelper.Clamp(mouseDistance / MouseDeadZone, 0, 1);
                aimWeight = MathHelper.Clamp(aimWeight, minAngleModifier, 1);

                desiredDirection = (aimWeight * desiredDirection) + ((1 - aimWeight) * Direction);

                // With MouseSpeedMinDistance 5 and MouseSpeedDistance 200, a cursor 102.5 away
                // gives 0.5: halfway between MinSpeed and MaxSpeed, e.g. 40 for 20 and 60.
                var speedModifier = (mouseDistance - MouseSpeedMinDistance) / (MouseSpeedDistance - MouseSpeedMinDistance);
                speedModifier = Math.Min(Math.Max(0.0f, speedModifier), 1.0f);
                speed = MinSpeed + (speedModifier * (MaxSpeed - MinSpeed));
            }
            else
            {
                // direction of facing from gamepad.
                desiredDirection =
                    GamePad.GetState(PlayerIndex.One).ThumbSticks.Left;
                // Stick Y points up, but stage Y grows downward, so it is negated.
                desiredDirection.Y = -desiredDirection.Y;
                speed = MinSpeed;
            }

            return desiredDirection;
        }
    }
}
