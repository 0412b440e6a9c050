using IxMilia.Stl;
using UnityEngine;

/// <summary>
/// A loaded model. Offset moves the file's triangles into Bound, centred with its bottom at z = 0;
/// the transform then places, turns and scales it on the bed.
/// </summary>
public class StlModel : MonoBehaviour
{
    public static StlModel Selected;

    public bool MarkFloor;
    public StlFile StlFile;
    public Bounds Bound;
    public Vector3 Offset;

    Quaternion restingTurn;
    Vector3 restingScale;

    // After any turn or scale the lowest point is put back onto the bed.
    void Update()
    {
        var t = transform;
        if (t.localRotation == restingTurn && t.localScale == restingScale)
        {
            return;
        }
        restingTurn = t.localRotation;
        restingScale = t.localScale;
        t.localPosition = new Vector3(t.localPosition.x, t.localPosition.y, t.localPosition.z - StlUtil.GetBounds(ApplyTransform()).min.z);
    }

    /// <summary>The model's triangles as they lie on the bed.</summary>
    public StlFile ApplyTransform()
    {
        return StlUtil.Transform(StlFile, Offset, StlUtil.CreateMatrix(transform.localPosition, transform.localEulerAngles, transform.localScale));
    }
}
