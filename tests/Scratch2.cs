using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class Scratch2
{
    readonly ITestOutputHelper o;
    public Scratch2(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Ray()
    {
        StandIn.Reset();
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        foreach (float y in new[] { 7.137f, 7.0f, 6.0f, 4.8f, 3.2f, 1.5f })
            foreach (float d in new[] { 41.137f, 39f, 40f, 45f })
            {
                var buf = new RaycastHit[8];
                int n = Physics.RaycastNonAlloc(new Vector3(-5.04f, y, 2.07f), Vector3.down, buf, d, ~0, QueryTriggerInteraction.Ignore);
                o.WriteLine(y + " " + d + " -> " + n + " " + (n > 0 ? buf[0].distance.ToString() : ""));
            }
    }
}
