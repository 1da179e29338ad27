// The rules the jobs rest on that need no game: RuleSpec, LevelTable, Outline and Zone.
using System;
using System.Collections.Generic;
using System.Linq;
using SeerSpectacles.Core;
using Xunit;

namespace SeerSpectacles.Tests;

public class RuleAndLevelTests
{
    [Theory]
    [InlineData(" ", "the rule is empty")]
    [InlineData("Type=A.B; List", "'List' has no '='")]
    [InlineData("Type=A.B; List=x; Radius=1; Shape=Cube", "unknown shape 'Cube'")]
    [InlineData("Type=A.B; Lst=x", "unknown key 'Lst'")]
    [InlineData("List=x; Radius=1", "no Type")]
    [InlineData("Type=A.B; Radius=1", "no List")]
    [InlineData("Type=A.B; List=x", "no Radius")]
    public void RuleErrors(string text, string error)
    {
        // A rejected rule must give a null spec and an error that opens with the asserted words;
        // anything after them is free, so a message may go on to quote the offending text.
        Assert.False(RuleSpec.TryParse(text, out var spec, out var err));
        Assert.Null(spec);
        Assert.StartsWith(error, err);
    }

    [Fact]
    public void RuleDefaults()
    {
        // Keys are read without regard to case, a ';' inside quotes stays part of the Active text,
        // and the empty pieces left by the trailing ';;' are skipped.
        Assert.True(RuleSpec.TryParse("type=My.Yard+Kennel; list=Characters; radius=2; Active=name == 'a;b';;", out var s, out _));
        // With no Category, the name after '+' in the type is used (My.Yard+Kennel gives Kennel),
        // the shape falls back to Column and Assembly stays null.
        Assert.Equal(("Kennel", RuleSource.Characters, ZoneShape.Column, "name == 'a;b'", null),
            (s.Category, s.Source, s.Shape, s.Active, s.Assembly));
        Assert.True(RuleSpec.TryParse("Type=My.Kennel; List=All; Radius=2; Shape=ball; Category=Dog pen", out s, out _));
        // List=All gives a Scan source with the text kept in ListText, the lower-case ball still
        // selects Ball, and an explicit Category keeps its space.
        Assert.Equal(("Dog pen", RuleSource.Scan, "All", ZoneShape.Ball), (s.Category, s.Source, s.ListText, s.Shape));
    }

    [Theory]
    [InlineData("  ", "the entry is empty")]
    [InlineData("Forge 2 Iron:4", "it needs one '|'")]
    [InlineData("Forge 2 | Iron:4 | Ooze:1", "it needs one '|'")]
    [InlineData("Forge | Iron:4", "before '|' it needs a station and its level")]
    [InlineData("Forge 0 | Iron:4", "station level '0'")]
    [InlineData("Forge 2 | Iron", "material 'Iron' needs the form Item:amount")]
    [InlineData("Forge 2 | Iron ore:4", "material 'Iron ore:4' has no item name")]
    [InlineData("Forge 2 | Iron:0", "amount '0' of Iron")]
    [InlineData("Forge 2 | , ", "it names no material")]
    [InlineData("Forge 2 | A:1, B:1, C:1, D:1, E:1", "it names 5 materials")]
    public void LevelErrors(string text, string error)
    {
        // Every entry is parsed for level 3, and only the null spec and the opening of the error
        // are pinned; five materials are refused, while four, as in the level 4 default, pass.
        Assert.False(LevelTable.TryParse(text, 3, out var spec, out var err));
        Assert.Null(spec);
        Assert.StartsWith(error, err);
    }

    [Fact]
    public void LevelDefaultsAndStations()
    {
        // Each of the eight defaults must parse at its own level, i + 1, and a broken one fails
        // with its own text as the message.
        for (int i = 0; i < 8; i++)
            Assert.True(LevelTable.TryParse(LevelTable.Defaults[i], i + 1, out _, out _), LevelTable.Defaults[i]);
        // The station name matches without regard to case and maps to its prefab, the empty
        // material between the commas is skipped, and spaces around ':' are trimmed.
        Assert.True(LevelTable.TryParse(" GALDR  1 | Eitr:4, ,Mandible : 2", 6, out var s, out _));
        Assert.Equal("6 piece_magetable 1 Eitr:4 Mandible:2",
            $"{s.Level} {s.Station} {s.StationLevel} " + string.Join(" ", s.Costs.Select(c => c.Item + ":" + c.Amount)));
        Assert.Equal("piece_mybench", LevelTable.StationPrefab("piece_mybench"));
    }

    [Theory]
    [InlineData("50, x, 40", "50 60 60 90 105 120 140 160")]
    [InlineData("80, 70", "80 80 80 90 105 120 140 160")]
    [InlineData("200, NaN, Infinity", "200 200 200 200 200 200 200 200")]
    [InlineData(null, "50 60 75 90 105 120 140 160")]
    public void SightNeverFalls(string text, string expected)
    {
        // An unreadable entry takes its level's default, and an entry lower than the one before is
        // raised to it: in 50, x, 40 the x becomes 60 and the 40 is lifted to 60; in 80, 70 both
        // the 70 and the default 75 become 80; NaN and Infinity count as unreadable.
        float[] s = LevelTable.ParseSight(text);
        Assert.Equal(expected, string.Join(" ", s));
        // SightFor clamps the level into the table, so 0 reads the first entry and 9 the eighth,
        // and a null table falls back to the defaults, giving 60 for level 2.
        Assert.Equal((s[0], s[7], 60f), (LevelTable.SightFor(s, 0), LevelTable.SightFor(s, 9), LevelTable.SightFor(null, 2)));
    }
}

public class OutlineTests
{
    private sealed class Flat : IGround
    {
        public float HeightAt(float x, float z, float refY) => 0f;
    }

    private static Zone Z(float x, float z, float r, float arc = 0f, float facing = 0f) =>
        new(new V3(x, 0f, z), r, ZoneShape.Column) { Arc = arc, Facing = facing };

    private static List<Polyline> Build(OutlineSettings s, params Zone[] zones) => Outline.Build(zones, new Flat(), s ?? new OutlineSettings());

    private static float Dist(V3 a, float x, float z) => MathF.Sqrt((a.X - x) * (a.X - x) + (a.Z - z) * (a.Z - z));

    [Fact]
    public void WholeRingIsClosedAndTwinsDrawOnce()
    {
        var line = Assert.Single(Build(null, Z(3, 4, 10), Z(3, 4, 10)));
        Assert.True(line.Closed);
        Assert.Equal(126, line.Points.Count);  // 2π·10 m at 0.5 m
        Assert.All(line.Points, p => Assert.Equal(10f, Dist(p, 3, 4), 3));
    }

    [Fact]
    public void OverlappingRingsMeetWithoutSeams()
    {
        var a = Z(0, 0, 10);
        var b = Z(14, 0, 10);
        // Centres 14 m apart with 10 m radii overlap, so each ring loses the arc inside the other
        // and becomes an open line whose ends sit where the circles cross, at x = 7, z = ±√51 ≈
        // ±7.14.
        var lines = Build(null, a, b);
        Assert.Equal(new[] { 0, 1 }, lines.Select(l => l.Zone));
        foreach (var l in lines)
        {
            var other = l.Zone == 0 ? b : a;
            Assert.False(l.Closed);
            Assert.All(l.Points, p => Assert.True(Dist(p, other.Center.X, other.Center.Z) >= 9.99f));
            Assert.InRange(Dist(l.Points[0], other.Center.X, other.Center.Z), 9.99f, 10.01f);  // ends meet the other ring
            Assert.InRange(Dist(l.Points[^1], other.Center.X, other.Center.Z), 9.99f, 10.01f);
        }
    }

    [Fact]
    public void SectorRunsOutAlongBothEdges()
    {
        // Arc 45 with Facing π/2 gives a wedge from −45° to +45° around +X: its arc passes through
        // (10, 0) straight ahead, and its straight edges run along x = z and x = −z, so Arc is the
        // half-angle in degrees.
        var line = Assert.Single(Build(null, Z(0, 0, 10, 45f, MathF.PI / 2)));
        Assert.True(line.Closed);
        Assert.Contains(line.Points, p => Dist(p, 0, 0) < 0.001f);
        Assert.Contains(line.Points, p => MathF.Abs(p.X - 10f) < 0.001f && MathF.Abs(p.Z) < 0.01f);
        // Both straight edges: points between centre and arc on the ±45° rays.
        Assert.Contains(line.Points, p => Dist(p, 0, 0) is > 1f and < 9f && MathF.Abs(p.X - p.Z) < 0.01f);
        Assert.Contains(line.Points, p => Dist(p, 0, 0) is > 1f and < 9f && MathF.Abs(p.X + p.Z) < 0.01f);
        Assert.All(line.Points, p => Assert.True(p.X >= -0.001f && Dist(p, 0, 0) <= 10.001f));
    }

    [Fact]
    public void ViewRangeCutsTheRing()
    {
        // A viewer 20 m from the centre sees only the part of the 10 m ring within 12 m, the near
        // arc around (10, 0), so the ring opens and both ends stop on the 12 m limit.
        var s = new OutlineSettings { Viewer = new V3(20, 0, 0), ViewRange = 12f };
        var line = Assert.Single(Build(s, Z(0, 0, 10)));
        Assert.False(line.Closed);
        Assert.All(line.Points, p => Assert.True(Dist(p, 20, 0) <= 12.001f));
        Assert.InRange(Dist(line.Points[0], 20, 0), 11.99f, 12f);
        Assert.InRange(Dist(line.Points[^1], 20, 0), 11.99f, 12f);
    }

    [Theory]
    [InlineData(0f, 16f)]
    [InlineData(12f, 20f)]
    [InlineData(-30f, 0f)]
    public void BallMeetsItsFloor(float floor, float edge)
    {
        // The ring drawn is where the ball cuts its floor, √(20² − (12 − floor)²): floor 0 gives
        // √256 = 16, and floor 12 gives the full 20; floor −30 lies 42 m below the centre, past
        // the radius, so it gives 0 and no line.
        var ball = new Zone(new V3(0, 12, 0), 20f, ZoneShape.Ball) { Floor = floor };
        Assert.Equal(edge, ball.EdgeRadius, 3);
        var lines = Build(null, ball);
        Assert.Equal(edge > 0 ? 1 : 0, lines.Count);
        Assert.All(lines.SelectMany(l => l.Points), p => Assert.Equal(edge, Dist(p, 0, 0), 3));
    }

    [Theory]
    [InlineData(ZoneShape.Column, 0f, 0f, 100f, 9.99f, true)]
    [InlineData(ZoneShape.Column, 0f, 10f, 0f, 0f, true)]    // the edge counts
    [InlineData(ZoneShape.Ball, 0f, 0f, 100f, 0f, false)]
    [InlineData(ZoneShape.Ball, 0f, 0f, 6f, 8f, true)]
    [InlineData(ZoneShape.Column, 45f, 4f, 0f, 5f, true)]
    [InlineData(ZoneShape.Column, 45f, 6f, 0f, 5f, false)]
    [InlineData(ZoneShape.Column, 45f, 0f, 0f, -5f, false)]
    [InlineData(ZoneShape.Column, 45f, 0f, 0f, 0f, true)]    // the wedge's corner
    public void ContainsPerShape(ZoneShape shape, float arc, float x, float y, float z, bool inside)
    {
        // Columns ignore height, so y = 100 at 9.99 m is inside while the ball rejects it, and (0,
        // 6, 8) lies exactly 10 m from the ball's centre and counts. With Arc 45 and Facing 0 the
        // wedge opens around +Z: (4, 5) is 38.7° off it and inside, while (6, 5) is 50.2° off and
        // outside.
        var zone = new Zone(new V3(0, 0, 0), 10f, shape) { Arc = arc };
        Assert.Equal(inside, zone.Contains(new V3(x, y, z)));
    }
}
