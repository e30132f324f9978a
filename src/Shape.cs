using UnityEngine;

public class Shape : MonoBehaviour {

    float timer;
    private float WaitTime = 0.5f;
    private bool mbBlink = false;
    public Matrix4x4 mT;
    public string mAbsName;
    public Color mBlinkColor1;
    public Color mBlinkColor2;
    public bool mInitialized = false;
    public Color mShapeColor;
    public KineNode mParentNode;
    public string mUid;

    // Use this for initialization
    void Start() {
    }

    /// <summary>
    /// Enabling stores the current material colour so disabling can restore it; the colour is
    /// stored only on a false-to-true change, so enabling twice keeps it.
    /// </summary>
    public void SetBlink(bool b) {

        if (GetComponent<Renderer>() == null) {
            Debug.Log("missing renderer in " + mAbsName);
        } else {
            // Restores only on a true-to-false change, otherwise the first saved colour would be
            // lost.
            if (b == false && mbBlink == true) {
                GetComponent<Renderer>().material.color = mShapeColor;
            } else if (b == true && mbBlink == false) {
                // Store the color.
                mShapeColor = GetComponent<Renderer>().material.color;
            }
        }
        // The sub-objects of a split mesh blink with this shape's colours.
        foreach (SubShape sub in GetComponentsInChildren<SubShape>()) {
            sub.mBlinkColor1 = mBlinkColor1;
            sub.mBlinkColor2 = mBlinkColor2;
            sub.SetBlink(b);
        }
        mbBlink = b;
    }

    public static Matrix4x4 Left2Right(Matrix4x4 m) {
        // row-wise matrix flip left-right.
        return Plant.Left2Right(m);
    }
    public static Quaternion QuaternionFromMatrix(Matrix4x4 m) {
        // Column 2 is the forward axis and column 1 the up axis of the rotation part.
        return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
    }

    /// <summary>
    /// Does nothing until initialized or while the parent joint is not yet computed, so the part
    /// keeps its last pose.
    /// </summary>
    public void Fkine() {
        if (mInitialized == false)
            return; // Missing initial update.
        // Set transform position and orientation to Absolute transform.

        if (mParentNode != null && mParentNode.mInitialized) {
            // Parent absolute pose times this local offset, then mirrored into Unity's left-handed
            // frame.
            Matrix4x4 abs = Left2Right(mParentNode.mAbsT * mT);
            transform.position = new Vector3(abs[0, 3], abs[1, 3], abs[2, 3]);
            transform.rotation = QuaternionFromMatrix(abs);
        }
    }
    void Update() {
        if (!mInitialized || !mbBlink) return; // No color blinking

        timer += Time.deltaTime;
        // One cycle lasts 2 * WaitTime: colour 1 for the first 0.5 s, colour 2 until 1.0 s, then
        // the timer restarts.
        if (timer < WaitTime && GetComponent<Renderer>() != null) {
            GetComponent<Renderer>().material.color = mBlinkColor1;
        }

        if (timer > WaitTime && GetComponent<Renderer>() != null) {
            GetComponent<Renderer>().material.color = mBlinkColor2;
        }

        // Resets to zero rather than subtracting, so any overshoot from a long frame is dropped.
        if (timer > 2 * WaitTime) {
            timer = 0f;
        }
    }
    private void OnDrawGizmos() {
    }
    void OnDrawGizmosSelected() {
        if (mParentNode == null) return;
        // Axis ends 1000 units out along each local axis, transformed into world space.
        Vector3 v0 = new Vector3(1000, 0, 0);
        Vector3 v1 = new Vector3(0, 1000, 0);
        Vector3 v2 = new Vector3(0, 0, 1000);
        Matrix4x4 abs = Left2Right(mParentNode.mAbsT * mT);
        v0 = abs.MultiplyPoint3x4(v0);
        v1 = abs.MultiplyPoint3x4(v1);
        v2 = abs.MultiplyPoint3x4(v2);

        Gizmos.color = Color.magenta;
        Gizmos.DrawLine(transform.position, v0);
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, v1);
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, v2);
    }
}
