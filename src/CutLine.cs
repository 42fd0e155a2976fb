/*
 * Draws two stacked line renderers between two points: a thin bright core and a wider translucent
 * glow. Both shrink and fade over 0.35 s, then the object destroys itself. Nothing is created when
 * no trail material is available.
 */
using UnityEngine;

namespace EchoProvidencePlayable;

// A bright line drawn along the cleave path; it thins and fades out over its short life.
public class CutLine : MonoBehaviour
{
    internal static void Create(Vector3 a, Vector3 b)
    {
        if (!Fx.trailMat) return;
        var go = new GameObject("EchoCleaveCut");
        var cl = go.AddComponent<CutLine>();
        cl.core = Make(go, "core", a, b, Fx.Tint(new Color(0.85f, 1f, 0.9f, 1f)));
        cl.glow = Make(go, "glow", a, b, Fx.Tint(new Color(0.1f, 0.9f, 0.4f, 0.6f)));
        // Applying t = 0 sets the full starting widths and alphas before the first frame.
        cl.Apply(0f);
    }

    static LineRenderer Make(GameObject parent, string n, Vector3 a, Vector3 b, Color col)
    {
        var go = new GameObject(n);
        go.transform.SetParent(parent.transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.material = Fx.trailMat;
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        lr.SetPosition(0, a); lr.SetPosition(1, b);
        lr.startColor = col; lr.endColor = col;
        lr.numCapVertices = 4;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return lr;
    }

    void Apply(float t)
    {
        float a = 1f - t;
        // The core narrows along the square of the remaining fraction, so at half life it is 0.05
        // + 0.85 × 0.25 ≈ 0.26 wide. The glow shrinks linearly and is 1.4 wide at that point.
        core.widthMultiplier = Mathf.Lerp(0.05f, 0.9f, a * a);
        glow.widthMultiplier = Mathf.Lerp(0.2f, 2.6f, a);
        // Alpha is written into both start and end colors, keeping the RGB tint chosen at
        // creation.
        var cc = core.startColor; cc.a = a; core.startColor = cc; core.endColor = cc;
        var cg = glow.startColor; cg.a = 0.6f * a; glow.startColor = cg; glow.endColor = cg;
    }

    void Update()
    {
        using (Fx.Use(pal)) UpdateInner();
    }

    void UpdateInner()
    {
        age += Time.deltaTime;
        float t = Mathf.Clamp01(age / Life);
        Apply(t);
        if (t >= 1f) Destroy(gameObject);
    }

    const float Life = 0.35f;
    readonly Fx.Palette pal = Fx.Cur;
    LineRenderer core, glow;
    float age;
}
