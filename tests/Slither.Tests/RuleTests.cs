/*
 * Checks the individual rules the jobs depend on: how the trail's chunks and vertices follow the
 * head, how crossings are found, how the trail effect shades pixels, how the snake moves and
 * turns, how scores are scaled by time, and the geometry used by the editor. Most checks run
 * inside On against the live game, and BackToMenu resets it afterwards. The score and ray-circle
 * checks instead call the classes directly.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Slither;
using Xunit;
using static GameThread;

/// <summary>The rules the jobs rest on, grouped by the part that holds them.</summary>
public class RuleTests
{
    [Fact]
    public void TrailRingFollowsTheHeadAndReportsItsCrossing()
    {
        On(() =>
        {
            Snake snake = Place(new Vector2(2, 20), Vector2.UnitX);
            Drive(snake, new Vector2(30, 20));
            Trail tail = snake.Tail;
            // A drive of 28 units fills chunk 0 and moves the head into chunk 1; chunk 2 is not
            // yet active.
            Assert.Equal(1, tail.CurrentChunk);
            Assert.False(tail.Chunks[0].Current);
            Assert.True(tail.Chunks[1].Active && tail.Chunks[1].Current);
            Assert.False(tail.Chunks[2].Active);
            // Adjacent chunks share their boundary point, so the trail has no gap between them.
            Assert.Equal(tail.Chunks[0].Points[Trail.SegmentsPerChunk], tail.Chunks[1].Points[0]);

            float previous = -1;
            foreach (Trail.Chunk chunk in new[] { tail.Chunks[0], tail.Chunks[1] })
            {
                for (int p = 0; p <= Trail.SegmentsPerChunk; p++)
                {
                    // The texture coordinate's X never decreases along the trail and ends at the
                    // snake's distance, so it measures distance travelled.
                    Assert.True(chunk.VertexData[p * 2].TextureCoordinate.X >= previous);
                    previous = chunk.VertexData[p * 2].TextureCoordinate.X;
                }
            }
            Assert.Equal(snake.Distance, previous);
            Vector3 head = new Vector3(snake.Position, 0);
            // The points ahead of the head, to the end of its chunk and the start of the next, all
            // sit at the head.
            Assert.Equal(head, tail.Chunks[1].Points[tail.CurrentSegment + 1]);
            Assert.Equal(head, tail.Chunks[1].Points[Trail.SegmentsPerChunk]);
            Assert.Equal(head, tail.Chunks[2].Points[0]);
            // The vertex at index 2 is offset from the centre line at y = 20 by the snake's
            // radius, to three decimal places.
            Assert.Equal(snake.Radius, tail.Chunks[1].VertexData[2].Position.Y - 20, 3);

            // Back across the first stretch at x = 10, 8 units along it.
            Drive(snake, new Vector2(30, 10), new Vector2(10, 10), new Vector2(10, 30));
            var crossings = new List<Judge2.Intersection>();
            var order = new List<int>();
            TheGame.Judger.FindAllIntersections(ref tail, ref crossings, ref order);
            Judge2.Intersection crossing = Assert.Single(crossings);
            Assert.Equal(new[] { 0, 0 }, order);
            Assert.InRange(crossing.distance1, 7.5f, 8.5f);
            Assert.InRange(crossing.distance2, 67.5f, 68.5f);
        });
        BackToMenu();
    }

    [Fact]
    public void TrailEffectDrawsTheTextureFadedAndFlashed()
    {
        On(() =>
        {
            // Every parameter the trail drawing sets must exist in the effect.
            foreach (string name in new[] { "World", "View", "Projection", "TrailLength", "SegmentLength", "LeadDistance", "UVFlip", "AddColor" })
                Assert.NotNull(Trail.TrailEffect.Parameters[name]);

            // game (10..22, 20) is pixels (220..436, 400), 9 either side
            Snake snake = Place(new Vector2(10, 20), Vector2.UnitX);
            Drive(snake, new Vector2(22, 20));
            Color[] pixels = Render(snake.Draw);
            Color under = pixels[400 * 800 + 400];
            // Pixel (400, 400) is game (20, 20), on the trail.
            Assert.InRange(under.R, 200, 224);
            Assert.InRange(under.G, 170, 192);
            Assert.InRange(under.B, 55, 64);
            // Pixel row 380 is about 1.1 units from the centre line, outside the drawn width.
            Assert.Equal(Color.Transparent, pixels[380 * 800 + 400]);

            // Placing the change start half its duration ago puts the trail mid-flash, which
            // raises the blue channel.
            snake.LastAlignmentChangeStartTime = (float)SlitherGame.Time.TotalGameTime.TotalSeconds - snake.AlignmentChangeDuration / 2;
            Assert.True(Render(snake.Draw)[400 * 800 + 400].B > 200);

            // Moving the distance on by MaxLength pushes this stretch beyond the trail's length,
            // so it fades out completely.
            snake.Distance += Trail.MaxLength;
            Assert.Equal(Color.Transparent, Render(snake.Draw)[400 * 800 + 400]);
        });
        BackToMenu();
    }

    [Fact]
    public void SnakeWaitsForItsStartAndTurnsBackAtTheEdgeByItsTurnRate()
    {
        On(() =>
        {
            TheGame.LoadLevel("Level1");
            Snake snake = TheGame.TheSnake;
            // Before the start is set, steps leave the snake at its spawn point without counting
            // any distance.
            Step(snake);
            Step(snake);
            Assert.Equal(new Vector2(20, 35), snake.Position);
            Assert.Equal(0, snake.Distance);

            snake = Place(new Vector2(41, 20), Vector2.UnitX);
            Step(snake);
            // With Level1's MinSpeed 12 and MinTurnRadius 2, one 1/60 s step turns 12 / 60 / 2 =
            // 0.1 radians, back from beyond the stage edge at 40.
            float turn = snake.MinSpeed / 60f / snake.MinTurnRadius;
            Assert.Equal(turn, (float)Math.Atan2(snake.Direction.Y, snake.Direction.X), 4);
        });
        BackToMenu();
    }

    [Fact]
    public void ScoreBonusesStepByTimeAndRoundAwayFromZero()
    {
        Judge2 judge = new Judge2();
        // One unit of raw score is 1000; the time factor is 2.0 at time 15, 1.8 at 20 and 1.0 at
        // 40.
        Assert.Equal(2000, judge.AddScoreBonuses(1, 15));
        Assert.Equal(2.0f, judge.FinalTimeFactor, 4);
        Assert.Equal(1800, judge.AddScoreBonuses(1, 20));
        Assert.Equal(1000, judge.AddScoreBonuses(1, 40));
        // -2 × 1000 × 1.8 gives -3600, and RawScore holds -2000 before scaling.
        Assert.Equal(-3600, judge.AddScoreBonuses(-2, 20));
        Assert.Equal(-2000, judge.RawScore);
    }

    [Fact]
    public void EditorAndGeneratorGeometry()
    {
        On(() =>
        {
            SlitherGame game = TheGame;
            // Game (24, 21) is nearest to the puck at (25, 20). An empty list returns -1.
            Assert.Equal(1, game.FindNearestPuck(new Vector2(24, 21)));
            var pucks = new List<Puck>(game.Pucks);
            game.Pucks.Clear();
            Assert.Equal(-1, game.FindNearestPuck(Vector2.Zero));
            game.Pucks.AddRange(pucks);
        });

        SlitherGame g = TheGame;
        Vector2 point = Vector2.Zero;
        // A circle off the ray or behind its origin returns 0 and leaves the point unchanged.
        Assert.Equal(0, g.GetRayCircleIntersection(Vector2.Zero, Vector2.UnitX, new Vector2(5, 6), 5, ref point));
        Assert.Equal(0, g.GetRayCircleIntersection(Vector2.Zero, Vector2.UnitX, new Vector2(-5, 0), 5, ref point));
        Assert.Equal(Vector2.Zero, point);
        // The farther crossing is returned: from the centre of a radius 5 circle that is 5, and
        // for the circle at (10, 3) it is 10 + √(25 − 9) = 14.
        Assert.Equal(5, g.GetRayCircleIntersection(Vector2.Zero, Vector2.UnitX, Vector2.Zero, 5, ref point));
        Assert.Equal(new Vector2(5, 0), point);
        Assert.Equal(14, g.GetRayCircleIntersection(Vector2.Zero, Vector2.UnitX, new Vector2(10, 3), 5, ref point), 4);
        Assert.Equal(14, point.X, 4);
    }
}
