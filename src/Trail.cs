using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml;

namespace Slither
{
    /// <summary>
    /// The ribbon the snake lays behind its head: a ring of NumberOfChunks chunks of
    /// SegmentsPerChunk segments. The live segment is CurrentSegment of CurrentChunk and ends at
    /// the head. Points not yet reached hold the head's position, so they make zero-length
    /// segments, and a walk past the head closes back to the start at Chunks[0].Points[0].
    /// </summary>
    public class Trail
    {
        public static int NumberOfChunks = 16;
        public static int SegmentsPerChunk = 32;

        public static Effect TrailEffect = null;
        public static Texture2D TrailTexture = null;
        public static VertexDeclaration TrailDec = null;
        public static short[] TrailIndices = null;

        /// <summary>
        /// The texture's repeat length along the trail, read from the level's MaxLength element.
        /// </summary>
        public static float TileLength = 10;

        /// <summary>
        /// The longest trail drawn. One chunk short of the ring, so the chunk being written over
        /// never lies within it; a new segment starts every MaxLength / ((NumberOfChunks - 1) *
        /// SegmentsPerChunk) of travel.
        /// </summary>
        public static float MaxLength = 240;

        /// <summary>
        /// A chunk's first point and vertex pair repeat the previous chunk's last ones. Each point
        /// has two vertices, the trail's edges at the snake's radius either side of its heading,
        /// with TextureCoordinate.X the distance along the trail and Y 0 on one edge, 1 on the
        /// other.
        /// </summary>
        public class Chunk
        {
            public Vector3[] Points = new Vector3[SegmentsPerChunk + 1];
            public VertexPositionTexture[] VertexData = new VertexPositionTexture[(SegmentsPerChunk + 1) * 2];
            public bool Active;
            public bool Current;
        }

        public Chunk[] Chunks;
        public int CurrentChunk;
        public int CurrentSegment;

        public void LoadContent(string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                reader.MoveToContent();
                reader.Read();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == "MaxLength")
                            TileLength = reader.ReadElementContentAsFloat();
                        else if (reader.Name == "TrailTexture")
                            TrailTexture = SlitherGame.ContentMan.Load<Texture2D>(reader.ReadElementContentAsString());
                        else if (reader.Name == "TrailEffect")
                            TrailEffect = SlitherGame.ContentMan.Load<Effect>(reader.ReadElementContentAsString());
                        else
                            reader.Read();
                    }
                    else
                        reader.Read();
                }
            }

            // The draw calls never set the texture, so the effect keeps it from here.
            TrailEffect.Parameters["TrailTexture"].SetValue(TrailTexture);
            TrailDec = VertexPositionTexture.VertexDeclaration;

            // Two triangles per segment, between its vertex pair and the next one.
            TrailIndices = new short[SegmentsPerChunk * 6];
            for (int i = 0; i < SegmentsPerChunk; i++)
            {
                TrailIndices[i * 6] = (short)(i * 2);
                TrailIndices[i * 6 + 1] = (short)(i * 2 + 1);
                TrailIndices[i * 6 + 2] = (short)(i * 2 + 2);
                TrailIndices[i * 6 + 3] = (short)(i * 2 + 1);
                TrailIndices[i * 6 + 4] = (short)(i * 2 + 3);
                TrailIndices[i * 6 + 5] = (short)(i * 2 + 2);
            }

            Chunks = new Chunk[NumberOfChunks];
            for (int i = 0; i < NumberOfChunks; i++)
                Chunks[i] = new Chunk();
        }

        /// <summary>
        /// An empty trail at the snake's position: chunk 0 is active and current.
        /// </summary>
        public void SetStartingPos(Snake snake)
        {
            CurrentChunk = 0;
            CurrentSegment = 0;

            for (int i = 0; i < NumberOfChunks; i++)
            {
                Chunks[i].Active = i == 0;
                Chunks[i].Current = i == 0;
                for (int p = 0; p <= SegmentsPerChunk; p++)
                    SetPoint(Chunks[i], p, snake);
            }
        }

        public void Reset()
        {
            foreach (Chunk chunk in Chunks)
            {
                chunk.Active = false;
                chunk.Current = false;
            }
        }

        /// <summary>
        /// Called after the head moved. The head point follows the snake, and once the live
        /// segment is long enough the head point stays where it is and a new segment starts from
        /// it, on the next chunk when this one is full.
        /// </summary>
        public void Update(Snake snake)
        {
            Chunk chunk = Chunks[CurrentChunk];

            float segmentLength = MaxLength / ((NumberOfChunks - 1) * SegmentsPerChunk);
            if ((new Vector3(snake.Position, 0) - chunk.Points[CurrentSegment]).Length() >= segmentLength)
            {
                SetPoint(chunk, CurrentSegment + 1, snake);
                CurrentSegment++;
                if (CurrentSegment == SegmentsPerChunk)
                {
                    Chunk next = Chunks[(CurrentChunk + 1) % NumberOfChunks];
                    next.Points[0] = chunk.Points[SegmentsPerChunk];
                    next.VertexData[0] = chunk.VertexData[SegmentsPerChunk * 2];
                    next.VertexData[1] = chunk.VertexData[SegmentsPerChunk * 2 + 1];
                    chunk.Current = false;
                    next.Active = true;
                    next.Current = true;

                    chunk = next;
                    CurrentChunk = (CurrentChunk + 1) % NumberOfChunks;
                    CurrentSegment = 0;
                }
            }

            // the points not yet reached wait at the head
            for (int p = CurrentSegment + 1; p <= SegmentsPerChunk; p++)
                SetPoint(chunk, p, snake);
            foreach (Chunk waiting in Chunks)
            {
                if (!waiting.Active)
                {
                    for (int p = 0; p <= SegmentsPerChunk; p++)
                        SetPoint(waiting, p, snake);
                }
            }
        }

        /// <summary>
        /// True when a trail point lying between from and to of TileLength behind the head (0 is
        /// the head, 1 is TileLength back) is within radius of position.
        /// </summary>
        public bool Pick(ref Vector2 position, float radius, float from, float to)
        {
            float headDistance = Chunks[CurrentChunk].VertexData[(CurrentSegment + 1) * 2].TextureCoordinate.X;

            foreach (Chunk chunk in Chunks)
            {
                if (!chunk.Active)
                    continue;

                for (int p = 0; p <= SegmentsPerChunk; p++)
                {
                    float behind = (headDistance - chunk.VertexData[p * 2].TextureCoordinate.X) / TileLength;
                    Vector2 point = new Vector2(chunk.Points[p].X, chunk.Points[p].Y);

                    if (behind >= from && behind <= to && Vector2.Distance(point, position) <= radius)
                        return true;
                }
            }

            return false;
        }

        private void SetPoint(Chunk chunk, int p, Snake snake)
        {
            Vector3 side = new Vector3(-snake.Direction.Y, snake.Direction.X, 0) * snake.Radius;

            chunk.Points[p] = new Vector3(snake.Position, 0);
            chunk.VertexData[p * 2] = new VertexPositionTexture(chunk.Points[p] + side, new Vector2(snake.Distance, 0));
            chunk.VertexData[p * 2 + 1] = new VertexPositionTexture(chunk.Points[p] - side, new Vector2(snake.Distance, 1));
        }
    }
}
