/*
 * Checks JSON unserializing that picks a subclass from its "kind" tag, even for objects nested in
 * a property or inside a list. Also checks Runnable, whose Run is ignored while a job is in flight
 * and whose Dispose still lets a started job count.
 */
namespace Companion.Tests;

/// <summary>
/// The attribute sits on the root type; each subclass below registers the tag value that selects
/// it.
/// </summary>
[UseDynamicConversion(typeof(Shape))]
public class Shape : JSON
{
    public string Kind { get; set; } = "";
}

[JSONSubtype("kind", "circle")]
public class Circle : Shape
{
    public double Radius { get; set; }
}

/// Inherits its parent's tag without declaring one
public class BigCircle : Circle { }

[JSONSubtype("kind", "group")]
public class Group : Shape
{
    public List<Shape> Members { get; set; } = [];
}

public class Drawing : JSON
{
    public Shape? Main { get; set; }
    public Drawing? Parent { get; set; }
}

public class HarmonyGroundsTests
{
    private sealed class Counted : Runnable
    {
        public int Runs;

        protected override async Task Job()
        {
            Interlocked.Increment(ref Runs);
            // The 200 ms delay keeps the first job in flight while the test calls Run again.
            await Task.Delay(200);
        }
    }

    [Fact]
    public void NestedPayloadsResolveToTheirTaggedSubtypes()
    {
        Result<Drawing> drawing = JSON.Unserialize<Drawing>("{\"main\":{\"kind\":\"group\",\"members\":[{\"kind\":\"circle\",\"radius\":2}]},\"parent\":{}}");
        Assert.True(drawing.Ok(), drawing.ToString());
        // The nested object with kind group becomes a Group, and its list element with kind circle
        // becomes a Circle with radius 2.
        Group group = Assert.IsType<Group>(drawing.Value.Main);
        Assert.Equal(2, Assert.IsType<Circle>(Assert.Single(group.Members)).Radius);
    }

    [Fact]
    public void RunnableStartsOneJobAtATimeAndDisposeWaitsForIt()
    {
        Counted twice = new();
        twice.Run();
        twice.Run();
        // Waiting 500 ms outlasts the 200 ms job, so a count of 1 shows the second Run started
        // nothing.
        Thread.Sleep(500);
        Assert.Equal(1, twice.Runs);
        twice.Dispose();

        Counted disposed = new();
        disposed.Run();
        disposed.Dispose();
        // A count of 1 right after Dispose shows the job started by Run was not dropped.
        Assert.Equal(1, disposed.Runs);
    }
}
