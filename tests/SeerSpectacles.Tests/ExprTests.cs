// Expr and Template: the little language the rules of other mods are written in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SeerSpectacles.Core;
using UnityEngine;
using Xunit;

namespace SeerSpectacles.Tests;

public class Thing
{
    public enum Kind { Idle, Busy }
    public const int Max = 9;
    public static int Count => 7;
    public int n = 3;
    public double x = 1.5;
    public string name = "Kennel";
    public Kind kind = Kind.Busy;
    public bool on = true;
    public Thing none;
    public List<int> list = new() { 10, 20 };
    public Vector3 pos = new(1.5f, 0f, 2f);
}

public class ExprTests
{
    // Types by full name in any loaded assembly, and one host function.
    private sealed class Host : IExprHost
    {
        public Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);

        public bool Call(string name, object self, object[] args, out object result)
        {
            result = name == "twice" ? 2 * Convert.ToDouble(args[0]) : null;
            return name == "twice";
        }
    }

    private static readonly Host H = new();

    [Theory]
    [InlineData("true || false && false", true)]         // && before ||
    [InlineData("!2 == 1", false)]                        // (!2) == 1, not !(2 == 1)
    [InlineData("n > 2.5 && n <= 3", true)]
    [InlineData("x == 1.5000001", true)]                  // numbers within 1e-6
    [InlineData("x == '1.5'", true)]                      // a number meets text in the invariant culture
    [InlineData("kind == 'busy'", true)]                  // enum against text, any case
    [InlineData("kind == 1", true)]                       // enum against its value
    [InlineData("kind > Idle", true)]                     // the right side names a member of the enum
    [InlineData("on == 'on' && '0' == false", true)]     // bools through ToBool
    [InlineData("name == kennel", true)]                  // a bare name on the right is text
    [InlineData("x < n", true)]                           // ... unless self has that member
    [InlineData("name < 'Z'", false)]                     // no number: every ordering is false
    [InlineData("SeerSpectacles.Tests.Thing::Max == 9 && SeerSpectacles.Tests.Thing::Count == 7", true)]
    [InlineData("twice(n) == 6", true)]                   // a host call
    [InlineData("item(list, 1.9) == 20 && item(list, 2) == null && item(n, 0) == null", true)]
    [InlineData("none.name == null && pos.x == 1.5", true)]
    public void EvaluatesAgainstSelfAndHost(string text, bool expected)
    {
        // On a machine whose culture writes a decimal comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.Equal(expected, Expr.Parse(text).Eval(new Thing(), H)); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData("nope == 1")]
    [InlineData("nosuch(1)")]
    [InlineData("No.Such.Type::X")]
    public void MissingMemberThrows(string text)
    {
        Assert.Throws<MissingMemberException>(() => Expr.Parse(text).Eval(new Thing(), H));
    }

    [Theory]
    [InlineData("n < 1 < 2")]
    [InlineData("(n == 1")]
    [InlineData("name == 'open")]
    [InlineData("n > 1e-5")]
    [InlineData("n &&")]
    [InlineData(null)]
    public void BadTextIsReported(string text)
    {
        Assert.False(Expr.TryParse(text, out var e, out var error));
        Assert.Null(e);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Theory]
    [InlineData("{kind:d}|{n:x8}|{name:lower}{name:upper}", "1|00000003|kennelKENNEL")]
    [InlineData("{SeerSpectacles.Tests.Thing::Max}, {SeerSpectacles.Tests.Thing::Max:x2} at {pos.x:F2}", "9, 09 at 1.50")]
    [InlineData("{x} m, {'lit'}, {none}.", "1.5 m, lit, .")]
    [InlineData("a}b", "a}b")]
    public void TemplateFillsAndFormats(string template, string expected)
    {
        Assert.Equal(expected, Template.Parse(template).Eval(new Thing(), H));
    }

    [Fact]
    public void TemplateMissingBraceFailsAtParse()
    {
        Assert.Throws<FormatException>(() => Template.Parse("{n} and {x"));
    }
}
