using DinoSaver;
using Xunit;

public class MathTests
{
    static void Near(V3 a, V3 b) { Assert.True((a - b).Len < 1e-4f, $"({a.X}, {a.Y}, {a.Z}) != ({b.X}, {b.Y}, {b.Z})"); }

    static readonly Q A = Q.Axis(new V3(0.3f, 1f, 0.1f), 0.9f), B = Q.Axis(new V3(1, 0, 0), -2.2f);
    static readonly V3 V = new V3(0.4f, -1.3f, 2f);

    [Fact]
    public void ProductRotatesBySecondThenFirst()
    {
        Near(Choreo.Rot(A * B, V), Choreo.Rot(A, Choreo.Rot(B, V)));
        Near(Choreo.Rot(Q.Axis(new V3(0, 0, 2), 1.5707964f), new V3(1, 0, 0)), new V3(0, 1, 0));
    }

    [Fact]
    public void SlerpKeepsItsEndsAndTakesTheShortWay()
    {
        Near(Choreo.Rot(Q.Slerp(A, B, 0f), V), Choreo.Rot(A, V));
        Near(Choreo.Rot(Q.Slerp(A, B, 1f), V), Choreo.Rot(B, V));
        var negB = new Q(-B.X, -B.Y, -B.Z, -B.W);          // the same turn, the long way round
        Near(Choreo.Rot(Q.Slerp(A, negB, 0.5f), V), Choreo.Rot(Q.Slerp(A, B, 0.5f), V));
        // a quarter and a half of a turn about one axis
        Near(Choreo.Rot(Q.Slerp(Q.Id, Q.Axis(new V3(0, 0, 1), 2f), 0.25f), new V3(1, 0, 0)),
             Choreo.Rot(Q.Axis(new V3(0, 0, 1), 0.5f), new V3(1, 0, 0)));
    }

    [Fact]
    public void CurveWrapsAndRunsByArcLength()
    {
        var c = new Curve(new float[] { 0, 0, 2, 0, 2, 1, 0, 1 }, 0.5f, 1f);   // a 1 x 0.5 box, lifted by 1
        Near(c.At(0f), new V3(0, 1, 0));
        Near(c.At(1.3f), c.At(0.3f));
        Near(c.At(-0.7f), c.At(0.3f));
        Near(c.At(0.5f), new V3(1, 1.5f, 0));            // half of the 3-unit perimeter
        Near(c.At(0.9f), new V3(0, 1.3f, 0));            // on the closing side
    }
}
