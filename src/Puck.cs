/*
 * Holds a round puck's position, facing, size and good/bad alignment, and draws it as a rotated
 * sprite. The two textures are shared statics filled by the static LoadContent from a separate XML
 * file, so that call must come before any Draw, which reads the texture's size. LoadFromXML fills
 * one instance from the attributes of a level element.
 */
using System;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Xml;

namespace Slither
{
    public class Puck
    {
        public Vector2 Position;
        public Vector2 Direction = Vector2.UnitX;
        public float Radius = 1;

        /// <summary>
        /// Walks the elements under the root and loads the text of GoodPuck and BadPuck as content
        /// asset names; ReadElementContentAsString already moves past the element, so only other
        /// nodes need an explicit Read to avoid looping forever.
        /// </summary>
        public static void LoadContent(string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                reader.MoveToContent();
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "GoodPuck")
                            GoodTexture = SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
                        else if (reader.Name == "BadPuck")
                            BadTexture = SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
                        else
                            reader.Read();
                    }
                    else
                        reader.Read();
                }
            }
        }

        public bool Alignment = true;
        public static Texture2D GoodTexture = null;
        public static Texture2D BadTexture = null;
        public static SamplerState PuckSampler = new SamplerState();

        /// <summary>
        /// Expects the reader on a puck element; Alignment goes through bool.Parse, so "true" or
        /// "false" in any letter case.
        /// </summary>
        public void LoadFromXML(XmlReader reader)
        {
            reader.MoveToAttribute("Alignment");
            Alignment = bool.Parse(reader.Value);

            reader.MoveToAttribute("Radius");
            // Level files are written with dots, whatever the current culture.
            Radius = float.Parse(reader.Value, CultureInfo.InvariantCulture);

            reader.MoveToAttribute("StartPositionX");
            Position.X = float.Parse(reader.Value, CultureInfo.InvariantCulture);

            reader.MoveToAttribute("StartPositionY");
            Position.Y = float.Parse(reader.Value, CultureInfo.InvariantCulture);
        }

        public void Update()
        {
        }

        public void Draw()
        {
            Draw(1);
        }

        /// <summary>
        /// The alignment picks the texture, and scale enlarges the radius passed to the screen
        /// mapping.
        /// </summary>
        public void Draw(float scale)
        {
            Texture2D tex = GoodTexture;
            if (!Alignment)
                tex = BadTexture;

            Vector2 screenPos = Vector2.Zero;
            float screenScale = 1;

            SlitherGame.GameSpaceToScreenSpace(Position, Radius * scale, ref screenPos, ref screenScale);

            // Treating the returned scale as the on-screen radius, twice it over the texture width
            // makes the sprite span the diameter: a 32 pixel radius with a 128 pixel wide texture
            // gives 64 / 128 = 0.5.
            screenScale = screenScale * 2 / tex.Width;
            Vector2 origin;
            // Centre origin so the sprite is placed and rotated about the puck's centre.
            origin.X = tex.Width / 2f;
            origin.Y = tex.Height / 2f;
            float dirAngle = (float)Math.Atan2(Direction.Y, Direction.X);

            SlitherGame.Sprites.Draw(tex, screenPos, null, Color.White, dirAngle, origin, screenScale, SpriteEffects.None, 0);
        }
    }
}
