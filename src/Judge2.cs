/*
 * Judges a finished level by finding where the snake's trail crosses itself, cutting the trail at
 * those crossings into sections, and linking the sections into regions. ScoreLevel drives
 * everything in order: FindAllIntersections records the crossings and the order the trail meets
 * them, CreateSections turns that order into sections and fills each crossing's in/out slots,
 * MakeRegion walks those slots into regions, and overlapping duplicates are pruned. Each puck is
 * then tested with IsPointInRegion and earns +1 or -1 depending on whether the region's winding
 * side matches the puck's alignment. While the first puck is tested, region edges are drawn into a
 * small render target that ProcessTex recolours and Draw overlays. LoadContent must run before
 * ScoreLevel.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
#endregion

namespace Slither
{
    /// <summary>
    /// Results of the last ScoreLevel call stay in fields until the next call: ScoreRegionList,
    /// RawScore, FinalScore, FinalTimeFactor and the texture Draw shows.
    /// </summary>
    public class Judge2
    {
        //scores per Moustash
        public static float MaxTime = 40f;
        /// <summary>
        /// Time-bonus tuning read by AddScoreBonuses. Play times up to MaxBonusTime earn the top
        /// multiplier and times from MaxTime on earn the bottom one. Values in between are scaled
        /// linearly and rounded to steps of TimeBonusIncrement.
        /// </summary>
        public static float MaxBonusTime = 15f;
        public static float MinTimeBonusMultiplier = 1f;
        public static float MaxTimeBonusMultiplier = 2f;
        public static float TimeBonusIncrement = .1f;

        /// <summary>
        /// The judging target is this fraction of the back buffer on each axis, so a 1280×720 back
        /// buffer gives a 320×180 target; the int casts truncate.
        /// </summary>
        float TargetScaleFactor = .25f;

        /// <summary>
        /// Each net puck point is multiplied by this before the time bonus, so a total of 3 becomes
        /// 3000.
        /// </summary>
        public static float PuckMultiplier = 1000f;


        /// <summary>
        /// Created in LoadContent; ScoreLevel draws region edges into it and then exposes it
        /// through TargetTexture.
        /// </summary>
        RenderTarget2D RenderTarget;
        /// <summary>
        /// ProcessTex writes GoodColor into pixels with more red than blue and BadColor into pixels
        /// with more blue than red. Both have alpha 64, so the alpha-blended overlay in Draw lets
        /// the scene show through.
        /// </summary>
        public static Color GoodColor = new Color(20, 75, 200, 64);
        public static Color BadColor = new Color(128, 37, 22, 64);

        /// <summary>
        /// Null until the first ScoreLevel; Draw and ProcessTex both check for that.
        /// </summary>
        Texture2D TargetTexture;
        /// <summary>
        /// Sized in LoadContent to exactly width × height of the render target, so GetData and
        /// SetData in ProcessTex cover every pixel.
        /// </summary>
        Color[] TargetColors;

        //judging vertex data
        public VertexPositionColor[] VertexData;
        /// <summary>
        /// VertexData and IndexData describe one quad and are reused for every edge DrawLineSegment
        /// draws; only positions and colours change between calls.
        /// </summary>
        public int[] IndexData;
        public VertexDeclaration JudgeDec;
        public BasicEffect JudgeEffect;
        /// <summary>
        /// Each edge colour sets only one channel, red or blue. With additive blending a pixel's
        /// red and blue values therefore count how many quads of each kind cover it, 50 per quad
        /// until the 8-bit channel clamps at 255. ProcessTex compares the two.
        /// </summary>
        public Color LeftColor = new Color(50, 0, 0);
        public Color RightColor = new Color(0, 0, 50);

        /// <summary>
        /// Rebuilt by each ScoreLevel call; sections and crossings refer to each other by their
        /// index in these lists.
        /// </summary>
        List<Intersection> IntersectionList;
        List<Section> SectionList;
        List<Region> RegionList;


        //Score Helper Variables
        public List<ScoreHelperRegion> ScoreRegionList;
        /// <summary>
        /// RawScore is the puck score before the time bonus and FinalScore the score after it;
        /// AddScoreBonuses sets both.
        /// </summary>
        public int RawScore;
        public int FinalScore;


        /// <summary>
        /// One self-crossing of the trail. Fields ending in 1 describe the segment whose outer-loop
        /// pass in FindAllIntersections found the crossing; fields ending in 2 describe the later
        /// segment it crosses.
        /// </summary>
        public class Intersection
        {
            //geometry
            public int index;

            //Sections
            public int inSection1;
            /// <summary>
            /// Section indices entering and leaving the crossing, -1 until CreateSections fills
            /// them and 0 for any it leaves unfilled. in1 and out1 belong to the same pass through
            /// the crossing, as do in2 and out2.
            /// </summary>
            public int outSection1;
            public int inSection2;
            public int outSection2;

            //trail info
            public int chunk1;
            /// <summary>
            /// Chunk and segment indices of the two trail segments that cross.
            /// </summary>
            public int segment1;
            public int chunk2;
            public int segment2;
            /// <summary>
            /// Cumulative trail distance at the crossing along each branch, from GetDistance;
            /// CreateSections subtracts these to get section lengths.
            /// </summary>
            public float distance1;
            public float distance2;
            /// <summary>
            /// Fraction along each segment where the crossing lies, within [0, 1).
            /// </summary>
            public float alpha1;
            public float alpha2;

            /// <summary>
            /// True once any in/out slot holds something other than -1.
            /// </summary>
            public bool BeenVisited()
            {
                return (inSection1 != -1 || inSection2 != -1 || outSection1 != -1 || outSection2 != -1);
            }
        }

        /// <summary>
        /// A stretch of trail from one crossing to the next in trail order. The start and end
        /// chunk/segment name the segments holding each end crossing, and the alphas clip those
        /// segments to the crossing points.
        /// </summary>
        public class Section
        {
            public int index;
            public int startChunk;
            public int startSegment;
            public int endChunk;
            public int endSegment;
            public int startIntersection;
            public int endIntersection;
            public float startIntersectionAlpha;
            public float endIntersectionAlpha;
            /// <summary>
            /// Trail distance from start crossing to end crossing, including the case where the
            /// section wraps past the trail's head.
            /// </summary>
            public float length;
        }

        /// <summary>
        /// A chain of sections collected by MakeRegion.
        /// </summary>
        public class Region
        {
            public List<Section> sections;
            /// <summary>
            /// Sum of the section lengths, a perimeter measured along the trail rather than an
            /// area; the duplicate check removes the larger of two matching regions.
            /// </summary>
            public float size;
        }

        /// <summary>
        /// Scoring result for one region, kept in ScoreRegionList at the same index as the region
        /// in RegionList.
        /// </summary>
        public class ScoreHelperRegion
        {
            public int RegionIndex;
            public List<ScoreHelperPuck> ScoredPucks;
            public int FinalScore;

            /// <summary>
            /// Screen-space average of the scored pucks' positions, or the viewport centre when the
            /// region holds none.
            /// </summary>
            public Vector2 Center;
        }

        /// <summary>
        /// One puck found inside a region and the +1 or -1 it earned there.
        /// </summary>
        public class ScoreHelperPuck
        {
            public Puck Puck;
            public int FinalScore;
        }


        /// <summary>
        /// Creates the render target, readback buffer, effect and quad buffers that ScoreLevel,
        /// DrawLineSegment and ProcessTex use.
        /// </summary>
        public void LoadContent()
        {
            GraphicsDevice device = SlitherGame.Graphics.GraphicsDevice;

            int width = (int)(device.PresentationParameters.BackBufferWidth * TargetScaleFactor);
            int height = (int)(device.PresentationParameters.BackBufferHeight * TargetScaleFactor);

            RenderTarget = new RenderTarget2D(
                device,
                width,
                height,
                false,
                SurfaceFormat.Color,
                DepthFormat.None);

            TargetColors = new Color[width * height];

            //setup sevection effect and vertex data
            JudgeDec = VertexPositionColor.VertexDeclaration;
            // Only vertex colours are used, with no lighting, fog or texture, so each quad's
            // colour comes straight from its vertices.
            JudgeEffect = new BasicEffect(SlitherGame.Graphics.GraphicsDevice);
            JudgeEffect.FogEnabled = false;
            JudgeEffect.LightingEnabled = false;
            JudgeEffect.TextureEnabled = false;
            JudgeEffect.VertexColorEnabled = true;
            VertexData = new VertexPositionColor[4];

            // DrawLineSegment rewrites X, Y and the whole colour on every call, so the zero Z set
            // here keeps every quad in the z = 0 plane.
            for (int i = 0; i < 4; ++i)
            {
                VertexData[i].Position.Z = 0;
                VertexData[i].Color.G = 0;
                VertexData[i].Color.A = 0;
            }

            //index data same for all quads
            IndexData = new int[6];
            // Triangles (0,1,2) and (1,3,2) cover a quad whose vertices 0 and 1 sit on the edge
            // and 2 and 3 sit at StageHeight. Indices 0 and 1 alone form the debug line.
            IndexData[0] = 0;
            IndexData[1] = 1;
            IndexData[2] = 2;
            IndexData[3] = 1;
            IndexData[4] = 3;
            IndexData[5] = 2;
        }

        //returns the raw score; the score with time bonus is stored in FinalScore
        public int ScoreLevel(float playTime)
        {
            //Get level data
            Trail trail = SlitherGame.Instance.TheSnake.Tail;


            // order will list crossing indices in the sequence the trail meets them, normally
            // twice per crossing. CreateSections cuts the trail between consecutive entries.
            IntersectionList = new List<Intersection>();
            List<int> order = new List<int>();
            SectionList = new List<Section>();
            RegionList = new List<Region>();
            ScoreRegionList = new List<ScoreHelperRegion>();


            //Get all intersections
            FindAllIntersections(ref trail, ref IntersectionList, ref order);

            //form sections based on intersections
            //note: this function's order is based on order list
            CreateSections(ref trail, ref IntersectionList, ref SectionList, ref order);

            //figure out unique regions
            Dictionary<Section, bool> visitedSections = new Dictionary<Section, bool>();

            // Every section starts unclaimed. A section claimed by one region is never used to
            // start another.
            foreach (Section sec in SectionList)
            {
                visitedSections[sec] = false;
            }

            foreach (Section sec in SectionList)
            {
                if (!visitedSections[sec])
                {
                    // A region is kept whether MakeRegion returns true or false, so chains that
                    // did not close are scored too.
                    Region newRegion = new Region();
                    newRegion.sections = new List<Section>();
                    MakeRegion(sec, ref newRegion, ref SectionList, ref IntersectionList, ref visitedSections);
                    RegionList.Add(newRegion);
                }
            }


            //compare all regions, remove duplicates
            List<Region> removeList = new List<Region>();

            // Regions that share a starting crossing may enclose the same area. A test point
            // placed just beside that crossing is checked against both regions. If it is inside
            // both or outside both, the region with the larger size is marked for removal (region
            // k when sizes tie), and region i stops comparing.
            for (int i = 0; i < RegionList.Count; ++i)
            {
                bool breakOut = false;

                for (int j = 0; j < RegionList[i].sections.Count; ++j)
                {
                    Section sec1 = RegionList[i].sections[j];

                    for (int k = i + 1; k < RegionList.Count; ++k)
                    {
                        for (int l = 0; l < RegionList[k].sections.Count; ++l)
                        {
                            Section sec2 = RegionList[k].sections[l];

                            if (sec1.startIntersection == sec2.startIntersection)
                            {
                                //test whether sections enclose same areas
                                Vector3 v1 = trail.Chunks[sec1.startChunk].Points[sec1.startSegment + 1] - trail.Chunks[sec1.startChunk].Points[sec1.startSegment];
                                // Unit directions of the two sections' first segments, which both
                                // contain the shared crossing.
                                Vector3 v2 = trail.Chunks[sec2.startChunk].Points[sec2.startSegment + 1] - trail.Chunks[sec2.startChunk].Points[sec2.startSegment];

                                Vector2 intersectionPoint;

                                // The crossing point, rebuilt from the first section's segment and
                                // its start alpha.
                                intersectionPoint.X = trail.Chunks[sec1.startChunk].Points[sec1.startSegment].X + v1.X * sec1.startIntersectionAlpha;
                                intersectionPoint.Y = trail.Chunks[sec1.startChunk].Points[sec1.startSegment].Y + v1.Y * sec1.startIntersectionAlpha;

                                v1.Normalize();
                                v2.Normalize();

                                // The two directions are summed and turned a quarter turn, giving
                                // a perpendicular to their average heading. For example, v1 =
                                // (1,0) and v2 = (0,1) give (1,-1); this is normalised and scaled
                                // to the snake's radius, so the test point sits one radius off the
                                // crossing.
                                Vector2 direction;
                                direction.X = v1.Y + v2.Y;
                                direction.Y = -1 * (v1.X + v2.X);
                                direction.Normalize();
                                direction *= SlitherGame.Instance.TheSnake.Radius;

                                //test point
                                direction += intersectionPoint;

                                // Only inside/outside matters here, so the alignment result is
                                // discarded and nothing is drawn.
                                bool dummyAlignment = false;
                                bool i1 = IsPointInRegion(ref trail, direction, RegionList[i], ref dummyAlignment, false);
                                bool i2 = IsPointInRegion(ref trail, direction, RegionList[k], ref dummyAlignment, false);

                                // Different answers show the regions lie on different sides near
                                // this crossing, so the search moves on to region k's next
                                // section.
                                if (i2 != i1)
                                {
                                    continue;
                                }

                                if (RegionList[i].size > RegionList[k].size)
                                {
                                    removeList.Add(RegionList[i]);
                                }

                                else
                                {
                                    removeList.Add(RegionList[k]);
                                }

                                breakOut = true;
                            }

                            if (breakOut)
                            {
                                break;
                            }
                        }

                        if (breakOut)
                        {
                            break;
                        }
                    }

                    if (breakOut)
                    {
                        break;
                    }
                }
            }

            //remove all regions from the region list
            foreach (Region reg in removeList)
            {
                // A region marked more than once is removed once; later Remove calls find nothing
                // and leave the list unchanged.
                RegionList.Remove(reg);
            }

            //variables to be reused

            ScoreHelperRegion scoreRegion;
            GraphicsDevice device;

            //take regions, find all pucks in region list
            foreach (Region reg in RegionList)
            {
                // One score entry per surviving region, created first so the puck loop can index
                // ScoreRegionList by region index.
                scoreRegion = new ScoreHelperRegion();
                ScoreRegionList.Add(scoreRegion);
                scoreRegion.ScoredPucks = new List<ScoreHelperPuck>();
            }

            //clear buffer to prepare for judging
            JudgeEffect.World = Matrix.Identity;
            // Uses the snake's view and projection so the edges drawn into the target line up with
            // the game view.
            JudgeEffect.View = SlitherGame.Instance.TheSnake.View;
            JudgeEffect.Projection = SlitherGame.Instance.TheSnake.Projection;

            device = SlitherGame.Graphics.GraphicsDevice;
            // Clearing to black leaves zero red and blue wherever no edge is drawn. The effect
            // pass applied below serves every DrawLineSegment call in the loop.
            device.SetRenderTarget(RenderTarget);
            device.Clear(Color.Black);
            JudgeEffect.CurrentTechnique.Passes[0].Apply();

            //turn on additive blend
            device.BlendState = BlendState.Additive;

            // Net score across all regions; a puck inside two surviving regions counts in each.
            int regionFinalScore = 0;

            for (int i = 0; i < RegionList.Count; ++i)
            {
                Region region = RegionList[i];

                //find every puck within

                for (int j = 0; j < SlitherGame.Instance.Pucks.Count; ++j)
                {
                    Puck puck = SlitherGame.Instance.Pucks[j];

                    bool alignment = false;
                    // draw is true only for the first puck, so each region's edges are drawn
                    // exactly once. With no pucks, nothing is drawn and the target stays black.
                    bool inside = IsPointInRegion(ref trail, puck.Position, region, ref alignment, (j == 0));

                    if (inside)
                    {
                        //puck is inside region, score it

                        ScoreHelperPuck scoredPuck = new ScoreHelperPuck();
                        scoredPuck.Puck = puck;
                        int scorevalue = 0;

                        // +1 when the side reported by the region's winding matches the puck's
                        // alignment, -1 otherwise. Pucks outside every region add nothing.
                        if (alignment == puck.Alignment)
                        {
                            scorevalue = 1;
                        }

                        else if (alignment != puck.Alignment)
                        {
                            scorevalue = -1;
                        }

                        regionFinalScore += scorevalue;

                        scoredPuck.FinalScore = scorevalue;
                        ScoreRegionList[i].ScoredPucks.Add(scoredPuck);
                    }
                }
            }

            // Returns drawing to the back buffer before the target's pixels are read back and
            // rewritten by ProcessTex.
            device.SetRenderTarget(null);
            TargetTexture = RenderTarget;
            ProcessTex();

            //figure out region centers
            Vector2 centerScreen;
            // Fallback position for regions that hold no pucks.
            centerScreen.X = SlitherGame.Graphics.GraphicsDevice.Viewport.Width / 2.0f;
            centerScreen.Y = SlitherGame.Graphics.GraphicsDevice.Viewport.Height / 2.0f;

            for (int i = 0; i < ScoreRegionList.Count; ++i)
            {
                ScoreHelperRegion myScoreRegion = ScoreRegionList[i];
                Vector2 sum = Vector2.Zero;

                for (int j = 0; j < myScoreRegion.ScoredPucks.Count; ++j)
                {
                    ScoreHelperPuck scoredPuck = myScoreRegion.ScoredPucks[j];

                    Vector2 center = Vector2.Zero;
                    float dummyScale = 1;
                    // Only the screen position is kept; the scale output is discarded.
                    SlitherGame.GameSpaceToScreenSpace(scoredPuck.Puck.Position, scoredPuck.Puck.Radius, ref center, ref dummyScale);
                    sum += center;
                }

                if (myScoreRegion.ScoredPucks.Count >= 1)
                {
                    sum /= myScoreRegion.ScoredPucks.Count;
                }

                else
                {
                    sum = centerScreen;
                }

                myScoreRegion.Center = sum;
            }

            // AddScoreBonuses also sets RawScore, so it must run before RawScore is returned.
            FinalScore = AddScoreBonuses(regionFinalScore, playTime);
            return RawScore;
        }

        /// <summary>
        /// Compares each segment (i, j) with every segment from the same chunk onward, skipping the
        /// segment itself and its next neighbour, and records each crossing. order gets a
        /// crossing's index when the crossing is found from its first segment, and again from the
        /// pass at the end of the loop body when the outer loop reaches its second segment. Cost
        /// grows with the square of the segment count.
        /// </summary>
        public void FindAllIntersections(ref Trail trail, ref List<Intersection> intersectionList, ref List<int> order)
        {
            for (int i = 0; i < trail.Chunks.Length; ++i)
            {
                for (int j = 0; j < Trail.SegmentsPerChunk; ++j)
                {
                    //do pass within every new segment
                    for (int k = i; k < trail.Chunks.Length; ++k)
                    {
                        for (int l = 0; l < Trail.SegmentsPerChunk; ++l)
                        {
                            // Set when the skip below wraps k back to chunk 0; after that one
                            // check, the whole search returns.
                            bool breakout = false;

                            //skip comparing between the same segment
                            if ((i == k) && (j >= l))
                            {
                                //if it's in the same chunk,
                                //the latter segment can't be this segment - 1, or + 1
                                //so just skip to the next sequential segment
                                if (j >= Trail.SegmentsPerChunk - 2)
                                {
                                    //skip to next chunk
                                    k = (k + 1) % Trail.NumberOfChunks;
                                    // Near a chunk's end the skipped neighbour spills into the
                                    // next chunk. For a chunk of n segments, j = n-2 resumes at
                                    // segment 0 and j = n-1 at segment 1 of the following chunk,
                                    // wrapping by NumberOfChunks.
                                    l = (j + 2) % Trail.SegmentsPerChunk;

                                    //if we are checking within the same segment,
                                    // make sure we are all the way through
                                    if (k == 0)
                                    {
                                        breakout = true;
                                    }
                                }
                                else
                                {
                                    // Jumping to j + 2 skips segment j itself and segment j + 1,
                                    // which shares an end point with it.
                                    l = j + 2;
                                }
                            }

                            // On success these hold the crossing's fraction along segment (i, j)
                            // and along segment (k, l).
                            float alpha1 = 0.0f;
                            float alpha2 = 0.0f;
                            bool pass = CheckIntersection(ref trail, i, j, k, l, out alpha1, out alpha2);

                            if (pass)
                            {
                                //add in our intersection
                                Intersection inter = new Intersection();
                                inter.chunk1 = i;
                                inter.segment1 = j;
                                inter.chunk2 = k;
                                inter.segment2 = l;
                                inter.alpha1 = alpha1;
                                inter.alpha2 = alpha2;
                                inter.inSection1 = -1;
                                inter.outSection1 = -1;
                                inter.inSection2 = -1;
                                inter.outSection2 = -1;

                                inter.distance1 = GetDistance(ref trail, i, j, alpha1);
                                inter.distance2 = GetDistance(ref trail, k, l, alpha2);

                                // index equals the crossing's position in intersectionList;
                                // CreateSections and MakeRegion look crossings up by it.
                                inter.index = intersectionList.Count;
                                intersectionList.Add(inter);
                                order.Add(inter.index);

                                // The wrapped pair has just been tested, so the search ends here
                                // whether or not it crossed.
                                if (breakout)
                                {
                                    return;
                                }
                            }

                            else
                            {
                                if (breakout)
                                {
                                    return;
                                }
                            }
                        }
                    }

                    //get intersections for this segment too
                    foreach (Intersection inter in intersectionList.OrderBy(x => x.alpha2))
                    {
                        // Every stored crossing on this segment as its second branch is appended
                        // here, in the order met along the segment.
                        if ((inter.chunk2 == i) && (inter.segment2 == j))
                        {
                            order.Add(inter.index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes one section per entry in order, from that crossing to the next entry, with the
        /// last running back to the first; n entries give n sections. A crossing's first departure
        /// goes to out1 using branch-1 geometry, and its second to out2 using branch 2.
        /// </summary>
        public void CreateSections(ref Trail trail, ref List<Intersection> intersectionList, ref List<Section> sectionList, ref List<int> order)
        {
            for (int i = 0; i < order.Count; ++i)
            {
                Intersection inter1 = intersectionList[order[i]];
                // The modulo wraps the last section back to the first crossing in order, closing
                // the trail into a loop.
                int nextIndex = (i + 1) % order.Count;
                Intersection inter2 = intersectionList[order[nextIndex]];

                

                Section newSection = new Section();
                newSection.index = sectionList.Count;
                newSection.startIntersection = inter1.index;
                newSection.endIntersection = inter2.index;

                

                float startDistance = 0;
                float endDistance = 0;

                if (inter1.outSection1 == -1)
                {
                    inter1.outSection1 = newSection.index;
                    newSection.startChunk = inter1.chunk1;
                    newSection.startSegment = inter1.segment1;
                    newSection.startIntersectionAlpha = inter1.alpha1;
                    startDistance = inter1.distance1;
                }

                else
                {
                    inter1.outSection2 = newSection.index;
                    newSection.startChunk = inter1.chunk2;
                    newSection.startSegment = inter1.segment2;
                    newSection.startIntersectionAlpha = inter1.alpha2;
                    startDistance = inter1.distance2;
                }

                // Take a crossing at order positions a < b. The section ending at a is made before
                // a is left, so it fills in1; the one ending at b comes after out1 but before
                // out2, so it fills in2. If a is position 0, its arriving section is the
                // wrap-around one made last, with both outs set, so it still fills in1.
                if (inter2.outSection1 == -1 || inter2.outSection2 != -1)
                {
                    inter2.inSection1 = newSection.index;
                    newSection.endChunk = inter2.chunk1;
                    newSection.endSegment = inter2.segment1;
                    newSection.endIntersectionAlpha = inter2.alpha1;
                    endDistance = inter2.distance1;
                }

                else
                {
                    inter2.inSection2 = newSection.index;
                    newSection.endChunk = inter2.chunk2;
                    newSection.endSegment = inter2.segment2;
                    newSection.endIntersectionAlpha = inter2.alpha2;
                    endDistance = inter2.distance2;
                }

                // A start distance past the end distance means the section wraps past the end of
                // the current segment. For example, start 90, end 10 and a distance of 100 there
                // give 10 + (100 - 90) = 20.
                if (startDistance > endDistance)
                {
                    newSection.length = endDistance + ( GetDistance(ref trail, trail.CurrentChunk, trail.CurrentSegment, 1) - startDistance);
                }

                else
                {
                    newSection.length = Math.Abs(endDistance - startDistance);
                }
                
                sectionList.Add(newSection);
            }

            //if there are any unvisited sections, set their index to 0
            foreach (Section section in sectionList)
            {
                if (section.startIntersection == -1)
                {
                    section.startIntersection = 0;
                }

                if (section.endIntersection == -1)
                {
                    section.endIntersection = 0;
                }
            }

            // Slots no section filled are set to 0, so later lookups through them index the lists
            // rather than using -1.
            foreach (Intersection inter in intersectionList)
            {

                if (inter.inSection1 == -1)
                {
                    inter.inSection1 = 0;
                }

                if (inter.inSection2 == -1)
                {
                    inter.inSection2 = 0;
                }

                if (inter.outSection1 == -1)
                {
                    inter.outSection1 = 0;
                }

                if (inter.outSection2 == -1)
                {
                    inter.outSection2 = 0;
                }
            }
        }

        /// <summary>
        /// Interpolates the cumulative distance stored in the X texture coordinate of vertices
        /// segment*2 and (segment+1)*2. For example, 12 and 14 with alpha 0.25 give 12.5.
        /// </summary>
        public float GetDistance(ref Trail trail, int chunk, int segment, float alpha)
        {
            float distance1 = trail.Chunks[chunk].VertexData[segment * 2].TextureCoordinate.X;
            float distance2 = trail.Chunks[chunk].VertexData[(segment + 1) * 2].TextureCoordinate.X;

            return MathHelper.Lerp(distance1, distance2, alpha); 
        }

        /// <summary>
        /// Intersects two trail segments in the XY plane. alpha2 compares, along segment 1's
        /// normal, how far p1 lies from p3 with how far p4 moves from p3; alpha1 projects the
        /// crossing onto segment 1. Example: (0,0)–(2,0) against (1,-1)–(1,1) gives normal (0,-1),
        /// num1 = -1, num2 = -2, alpha2 = 0.5, crossing (1,0), alpha1 = 0.5.
        /// </summary>
        public bool CheckIntersection(ref Trail trail, int chunk1, int segment1, int chunk2, int segment2, out float alpha1, out float alpha2)
        {
            //set end segment of each

            alpha1 = 0;
            alpha2 = 0;

            Vector3 p1 = trail.Chunks[chunk1].Points[segment1];
            Vector3 p2 = trail.Chunks[chunk1].Points[segment1 + 1];
            Vector3 p3 = trail.Chunks[chunk2].Points[segment2];
            Vector3 p4 = trail.Chunks[chunk2].Points[segment2 + 1];

            Vector3 e1 = p2 - p1;
            float length = e1.Length();

            // A zero-length first segment has no direction to measure against, so it never
            // crosses.
            if (length <= 0)
            {
                return false;
            }

            e1.Normalize();

            // Quarter turn of the unit direction in XY: (x, y) becomes (y, -x).
            Vector3 normal1 = e1;
            normal1.X = e1.Y;
            normal1.Y = -e1.X;
            normal1.Normalize();


            Vector3 t1 = p1 - p3;
            float num1 = Vector3.Dot(t1, normal1);

            // When p3 lies on segment 1's line, num1 is near zero and the pair is not counted.
            if (Math.Abs(num1) < 1e-08f)
            {
                //or could be  a huge FP problem here
                return false;
            }

            Vector3 u1 = p4 - p3;

            if (u1.LengthSquared() <= 0)
            {
                return false;
            }

            float num2 = Vector3.Dot(u1, normal1);

            // Parallel segments give num2 = 0 and, since num1 is non-zero, an infinite alpha2 that
            // the range test rejects. The half-open range [0, 1) means a crossing exactly at a
            // segment's end point counts on the following segment (alpha 0), not the earlier one
            // (alpha 1).
            alpha2 = num1 / num2;

            //out of bounds check
            if (alpha2 >= 1 || alpha2 < 0)
            {
                return false;
            }

            Vector3 intersection = p3 + u1 * alpha2;
            Vector3 i1 = intersection - p1;
            float num3 = Vector3.Dot(i1, e1);
            // Projected length divided by segment length gives the fraction along segment 1.
            alpha1 = num3 / length;

            //out of bounds check
            if (alpha1 >= 1 || alpha1 < 0)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Walks from start, passing each end crossing by switching branches: arriving on in1
        /// continues with out2, and arriving on in2 continues with out1. Returns true on reaching a
        /// crossing already passed in this walk, a closed loop. Returns false when no next section
        /// is found or the next one is already claimed. Sections are marked in visitedSections as
        /// they are added.
        /// </summary>
        public bool MakeRegion(Section start, ref Region region, ref List<Section> sectionList, ref List<Intersection> intersectionList, ref Dictionary<Section, bool> visitedSections)
        {
            // Crossings are tracked per walk, so different regions may pass through the same
            // crossing.
            Dictionary<Intersection, bool> visitedIntersections = new Dictionary<Intersection, bool>();

            foreach (Intersection inter in intersectionList)
            {
                visitedIntersections[inter] = false;
            }

            Section currentSection = start;
            
            while (currentSection != null)
            {
                // Marking the start crossing first lets the walk close when it comes back to where
                // it began.
                visitedIntersections[intersectionList[currentSection.startIntersection]] = true;
                region.sections.Add(currentSection);
                region.size += currentSection.length;
                visitedSections[currentSection] = true;

                //visitedintersections will determine whether we have come full circle or not
                if (visitedIntersections[intersectionList[currentSection.endIntersection]])
                {
                    return true;
                }

                // Switching branches makes the walk turn onto the other strand at every crossing
                // instead of running straight along the trail.
                if (intersectionList[currentSection.endIntersection].inSection1 == currentSection.index)
                {
                    currentSection = sectionList[intersectionList[currentSection.endIntersection].outSection2];
                }

                else if (intersectionList[currentSection.endIntersection].inSection2 == currentSection.index)
                {
                    currentSection = sectionList[intersectionList[currentSection.endIntersection].outSection1];
                }

                else
                {
                    currentSection = null;
                }

                // The walk stops at any section already claimed, by this region or an earlier one.
                if (currentSection != null && visitedSections[currentSection])
                {
                    currentSection = null;
                }
            }

            return false;
        }

        /// <summary>
        /// Ray-casting test counting region edges crossed by a ray from point toward increasing X;
        /// an odd count means inside. Each crossed edge adds +1 to a signed sum if it runs toward
        /// increasing Y and -1 otherwise. alignment reports whether that sum is positive, flipped
        /// when the snake's Alignment is false.
        /// </summary>
        public bool IsPointInRegion(ref Trail trail, Vector2 point, Region region, ref bool alignment, bool draw)
        {
            int amount = 0;
            int signedAmount = 0;


            foreach (Section section in region.sections)
            {
                int currentChunk = section.startChunk;
                int currentSegment = section.startSegment;

                while (true)
                {
                    // Walks every trail segment from the section's start segment to its end
                    // segment. A section that starts and ends on one segment has both flags set
                    // and is clipped at both ends.
                    bool first = currentChunk == section.startChunk && currentSegment == section.startSegment;
                    bool last = currentChunk == section.endChunk && currentSegment == section.endSegment;

                    //get segments
                    int segment2 = (currentSegment + 1) % Trail.SegmentsPerChunk;
                    int chunk2 = currentChunk;
                    if (segment2 == 0)
                    {
                        chunk2 = (currentChunk + 1) % Trail.NumberOfChunks;
                    }

                    Vector3 line1Start = trail.Chunks[currentChunk].Points[currentSegment];
                    Vector3 line1End = trail.Chunks[chunk2].Points[segment2];

                    // Clipping at the start alpha keeps trail before the start crossing out of the
                    // outline.
                    if (first)
                    {
                        Vector3 vector = line1End - line1Start;
                        line1Start = line1Start + vector * section.startIntersectionAlpha;
                    }

                    // Interpolating from the unclipped segment start stays correct even when
                    // line1Start was already moved. For example, alphas 0.2 and 0.7 on one segment
                    // leave the piece from 20% to 70%.
                    if (last)
                    {
                        Vector3 segmentStart = trail.Chunks[currentChunk].Points[currentSegment];
                        line1End = segmentStart + (line1End - segmentStart) * section.endIntersectionAlpha;
                    }


                    // Drawing comes before the elimination tests, so every edge reaches the
                    // target, not only those the ray crosses.
                    if (draw)
                    {
                        DrawLineSegment(line1Start, line1End);
                    }

                    //try to eliminate since we need to judge each of these segments
                    if (line1Start.X < point.X && line1End.X < point.X)
                    {
                        currentChunk = chunk2;
                        currentSegment = segment2;

                        if (last)
                        {
                            break;
                        }

                        continue;
                    }

                    // Edges wholly above or wholly below the point's Y cannot meet a horizontal
                    // ray, just as edges wholly left of it cannot meet a ray toward increasing X.
                    if (line1Start.Y > point.Y && line1End.Y > point.Y)
                    {
                        currentChunk = chunk2;
                        currentSegment = segment2;

                        if (last)
                        {
                            break;
                        }

                        continue;
                    }

                    if (line1Start.Y < point.Y && line1End.Y < point.Y)
                    {
                        currentChunk = chunk2;
                        currentSegment = segment2;

                        if (last)
                        {
                            break;
                        }

                        continue;
                    }

                    // An edge partly left of the point counts only if its X at the point's Y is at
                    // or right of the point. alpha is the fraction along the edge at that Y; Y
                    // running 0 to 4 with the point at 1 gives 0.25. Edges wholly at or right of
                    // the point count directly.
                    if (line1Start.X < point.X || line1End.X < point.X)
                    {
                        float alpha = Math.Abs(point.Y - line1Start.Y) / Math.Abs(line1End.Y - line1Start.Y);
                        float intersectionX = line1Start.X + (alpha * (line1End.X - line1Start.X));

                        if (intersectionX < point.X)
                        {
                            currentChunk = chunk2;
                            currentSegment = segment2;

                            if (last)
                            {
                                break;
                            }

                            continue;
                        }
                    }

                    // The crossed edge's Y direction sets its winding sign; an edge with equal end
                    // Ys counts as -1.
                    if (line1Start.Y < line1End.Y)
                    {
                        signedAmount = signedAmount + 1;
                    }

                    else
                    {
                        signedAmount = signedAmount - 1;
                    }

                    //needs to pass
                    amount = amount + 1;

                    currentChunk = chunk2;
                    currentSegment = segment2;

                    //we are at the end, so stop
                    if (last)
                    {
                        break;
                    }
                }
            }

            alignment = signedAmount > 0;

            if (!SlitherGame.Instance.TheSnake.Alignment)
            {
                alignment = (!alignment);
            }

            // Even counts, zero included, mean outside, so a region with no sections contains no
            // point.
            return amount % 2 != 0;
        }

        /// <summary>
        /// Overlays the processed judging texture, stretched over the game viewport; nothing is
        /// drawn before the first ScoreLevel.
        /// </summary>
        public void Draw()
        {
            if (TargetTexture != null)
            {
                SlitherGame.Sprites.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, Puck.PuckSampler, null, null);
                SlitherGame.Sprites.Draw(TargetTexture, SlitherGame.Instance.Viewport, Color.White);
                SlitherGame.Sprites.End();
            }
        }

        /// <summary>
        /// Draws a 2d colored quad into render target space which represents an edge of one of the 
        /// segments which is part of the shape we're using to judge.
        /// </summary>
        public void DrawLineSegment(Vector3 start, Vector3 end)
        {
            // Colours by whether the edge's X direction agrees with the snake's Alignment:
            // eastbound with Alignment true, or westbound with it false, gets LeftColor; any other
            // edge gets RightColor. Relies on the render target, effect pass and additive blend
            // that ScoreLevel sets up.
            bool alignment = SlitherGame.Instance.TheSnake.Alignment;
            bool eastBound = (start.X < end.X);
           
            Vector3 realStart = start;
            Vector3 realEnd = end;

            Color color = RightColor;

            // Endpoints are swapped so realStart has the smaller X; an edge with equal X counts as
            // westbound.
            if (!eastBound)
            {
                realStart = end;
                realEnd = start;
            }

            //if we want puck on the right, then eastBound must == true
            if (eastBound && alignment == true)
            {
                color = LeftColor;
            }

            if (!eastBound && alignment == false)
            {
                color = LeftColor;
            }

            // Vertices 0 and 1 are the edge's ends, and 2 and 3 share their X at StageHeight. The
            // two triangles fill the strip between the edge and that line.
            VertexData[0].Position.X = realStart.X;
            VertexData[1].Position.X = realEnd.X;
            VertexData[2].Position.X = realStart.X;
            VertexData[3].Position.X = realEnd.X;

            VertexData[0].Position.Y = realStart.Y;
            VertexData[1].Position.Y = realEnd.Y;
            VertexData[2].Position.Y = SlitherGame.StageHeight;
            VertexData[3].Position.Y = SlitherGame.StageHeight;

            //Color
            for (int i = 0; i < 4; ++i)
            {
                VertexData[i].Color = color;
            }

            SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionColor>(
                PrimitiveType.TriangleList,
                VertexData,
                0,
                4,
                IndexData,
                0,
                2);

            //BEGIN DEBUG CODE
            if (SlitherGame.DebugScoreDisplay)
            {
                // Debug outline drawn as a yellow line through vertices 0 and 1 only, which is the
                // edge itself. The colours it overwrites are reset on the next call.
                for (int i = 0; i < 4; ++i)
                {
                    VertexData[i].Color = Color.Yellow;
                }

                SlitherGame.Graphics.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionColor>(
                PrimitiveType.LineList,
                VertexData,
                0,
                2,
                IndexData,
                0,
                1);
            }
            //END DEBUG CODE
        }

        /// <summary>
        /// Reads the judging target back and recolours each pixel by comparing red and blue: more
        /// red becomes GoodColor, more blue becomes BadColor, and equal values, including untouched
        /// black, become fully transparent.
        /// </summary>
        public void ProcessTex()
        {
            if (TargetTexture == null)
            {
                return;
            }

            TargetTexture.GetData<Color>(TargetColors);

            for (int i = 0; i < TargetColors.Length; ++i)
            {
                if (TargetColors[i].R > TargetColors[i].B)
                {
                    TargetColors[i].PackedValue = GoodColor.PackedValue;
                }

                else if (TargetColors[i].B > TargetColors[i].R)
                {
                    TargetColors[i].PackedValue = BadColor.PackedValue;
                }

                else
                {
                    TargetColors[i].PackedValue = 0;
                }
            }

            TargetTexture.SetData<Color>(TargetColors);
        }


        /// <summary>
        /// return final score based on time, etc
        /// </summary>
        public int AddScoreBonuses(int startingScore, float gameTime)
        {
            //score for puck number
            float rawScore = startingScore * PuckMultiplier;

            //time bonus
            float timeMultiplier = MathHelper.Clamp((gameTime - MaxBonusTime) / (MaxTime - MaxBonusTime), 0, 1);
            // With the default values, (t - 15) / 25 is clamped to [0, 1] and the bonus is (1 -
            // that) × 1, so 25 seconds gives 0.4 and then 0.6.
            timeMultiplier = (1 - timeMultiplier) * (MaxTimeBonusMultiplier - MinTimeBonusMultiplier);
            // Rounds the bonus to the nearest 0.1 step; 0.63 becomes 0.6.
            timeMultiplier = (float)Math.Floor((timeMultiplier / TimeBonusIncrement) + 0.5f) * TimeBonusIncrement;
            // Adds the base: 1.6 at 25 seconds, 2.0 at 15 seconds or less, 1.0 at 40 or more.
            timeMultiplier += MinTimeBonusMultiplier;

            //save off time bonus
            FinalTimeFactor = timeMultiplier;


            // Adding ±0.5 before the int cast rounds halves away from zero; a zero score gets -0.5
            // and truncates back to 0.
            float offset = (rawScore > 0) ? 0.5f : -0.5f;
            // The score before the bonus; for example, 3 net pucks give 3000.
            RawScore = (int)(rawScore + offset);
            //apply time bonus
            rawScore *= timeMultiplier;

            // For example, 3000 × 1.6 returns 4800 and -2000 × 1.6 returns -3200.
            return (int)(rawScore + offset);
        }

        /// <summary>
        /// The multiplier from the last AddScoreBonuses call, or 1 before any call.
        /// </summary>
        public float FinalTimeFactor = 1;
    }
}
