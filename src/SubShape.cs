/*
 * Flashes this object's renderer between two colours while it is both initialized and blinking,
 * and restores its own colour when blinking stops; Shape.SetBlink copies its blink colours here
 * and calls SetBlink.
 */
using UnityEngine;

public class SubShape : MonoBehaviour
{
    float timer;
    private float WaitTime = 0.5f;
    private bool mbBlink = false;
     public bool mInitialized = false;
    public Color mBlinkColor1;
    public Color mBlinkColor2;
    public Color mShapeColor;

    // Use this for initialization
    void Start() {
    }

    /// <summary>
    /// The colour is saved only on an off-to-on change and restored only on an on-to-off change, so
    /// repeated calls keep it.
    /// </summary>
    public void SetBlink(bool b) {

        if (GetComponent<Renderer>() != null) {
            if (b == false && mbBlink == true) {
                GetComponent<Renderer>().material.color = mShapeColor;
            } else if (b == true && mbBlink == false) {
                // Store the color.
                mShapeColor = GetComponent<Renderer>().material.color;
            }
        }
        mbBlink = b;
    }
    void Update() {
        if (!mInitialized || !mbBlink) return; // No color blinking.

        timer += Time.deltaTime;
        if (timer < WaitTime && GetComponent<Renderer>() != null) {
            GetComponent<Renderer>().material.color = mBlinkColor1;
        }

        if (timer > WaitTime && GetComponent<Renderer>() != null) {
            GetComponent<Renderer>().material.color = mBlinkColor2;
        }

        // With a WaitTime of 0.5, a cycle is 0.5 s of mBlinkColor1 then 0.5 s of mBlinkColor2. At
        // exactly 0.5 s neither branch changes the colour.
        if (timer > 2 * WaitTime) {
            timer = 0f;
        }
    }
}
