/*
 * Drives the main camera from mouse, scroll wheel and touch input each frame, reading UI flags,
 * the button size and the sensitivity from the Plant component. A left drag or one finger orbits
 * the camera with a virtual trackball (ConvertXY, CameraRot1) around mRotCenter. A middle drag, or
 * two fingers moving the same way, pans. The wheel, or two fingers moving apart or together, zooms
 * by changing field of view and orthographic size. mPan accumulates pan offsets in world space and
 * is the orbit center when a press hits nothing.
 */
using UnityEngine;


public class MouseController : MonoBehaviour {
	Vector3 mPan = new Vector3(0, 0, 0);
	Vector3 mRotCenter;

	Vector2 mStartMousePos = new Vector2(0.0f, 0.0f);
	Vector3 mStartCameraPos = new Vector3(0.0f, 0.0f, 0.0f);

	// Corners of the bounds of all renderers.
	Vector3 v3FrontTopLeft;
	Vector3 v3FrontTopRight;
	Vector3 v3FrontBottomLeft;
	Vector3 v3FrontBottomRight;
	Vector3 v3BackTopLeft;
	Vector3 v3BackTopRight;
	Vector3 v3BackBottomLeft;
	Vector3 v3BackBottomRight;

	// Center calculation for laying out
	// out of Unity hierarchy models
	Vector3 mCenter;

	// Let us make a simple material that we can draw shapes with
	static Material lineMaterial;
	// Camera pose at the press (or at this touch frame), not a reference to the live transform.
	Matrix4x4 mCameraStartT;
	/// <summary>
	/// Holds the finger separation in whole pixels from the first two-finger frame. 0 means not yet
	/// measured, and every frame without exactly two touches resets it.
	/// </summary>
	int mDoubleTouchDist = 0;

	public static Quaternion QuaternionFromMatrix(Matrix4x4 m) {
		return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
	}

	void Awake() {

	}

	private bool mMouseDown = false;
	private bool mMiddleMouseDown = false;

	void Start() {
	}

	/// <summary>
	/// Returns the height above (x, y) of a sphere with radius min(w, h) centred at (w, h), or 0
	/// outside it. On an 800x600 screen the centre gives 300, and (400, 500) gives sqrt(90000 -
	/// 40000) ≈ 224.
	/// </summary>
	float Z(float x, float y, float w, float h) {
		float dist = (x - w) * (x - w) + (y - h) * (y - h);
		float w_min_h = Mathf.Min(w, h);
		float w_min_h2 = w_min_h * w_min_h;
		if (dist > w_min_h2) {
			return 0;
		}

		return Mathf.Sqrt(w_min_h2 - dist);
	}

	Vector3 ConvertXY(float x, float y) {
		float w = Screen.width / 2f;
		float h = Screen.height / 2f;

		//based on 0,0 cetner of point;
		Vector3 xy = new Vector3((x - w), (y - h), Z(x, y, w, h));
		return xy;
	}

	/// <summary>
	/// Casts from the mouse position and can only hit colliders. On a miss, mRotCenter is left
	/// unchanged.
	/// </summary>
	bool RotCenterFromHitPoint() {
		Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
		RaycastHit hit = new RaycastHit();

		if (Physics.Raycast(ray, out hit)) {
			mRotCenter = hit.point;
			return true;
		}
		return false;
	}

	void Update() {
		// Looked up by name every frame, so a missing Plant object or component throws here.
		Plant p = (Plant)GameObject.Find("Plant").GetComponent(typeof(Plant));
		if (p.mResetCamera) {
			Camera.main.transform.LookAt(new Vector3(0, 0, 0));
			p.mResetCamera = false;
		}
		// While any of these flags is set, input is ignored, but the camera reset above still
		// runs.
		if (p.mbBrowseFile || p.mbSettings || p.mbShowProductInfo)
			return;

		int btnsize = p.btnsize;

		// Each notch scales field of view by 1.2 or 0.8, so 60 becomes 72 or 48. Orthographic size
		// moves by 0.5: it only grows while at most 20 and only shrinks while at least 1.
		if (Input.GetAxis("Mouse ScrollWheel") < 0) {
			Camera.main.fieldOfView += Camera.main.fieldOfView * 0.2f;
			if (Camera.main.orthographicSize <= 20)
				Camera.main.orthographicSize += 0.5f;
			Camera.main.fieldOfView = Mathf.Clamp(Camera.main.fieldOfView, 0.1f, 179.9f);
		}
		if (Input.GetAxis("Mouse ScrollWheel") > 0) {
			Camera.main.fieldOfView -= Camera.main.fieldOfView * 0.2f;
			if (Camera.main.orthographicSize >= 1)
				Camera.main.orthographicSize -= 0.5f;
			Camera.main.orthographicSize = Mathf.Max(Camera.main.orthographicSize, 0.1f);
			Camera.main.fieldOfView = Mathf.Clamp(Camera.main.fieldOfView, 0.1f, 179.9f);
		}

		float m = 100f;
		float s = p.mSettings.mSensitivity;

		// One finger rotates incrementally, because the start point and pose are reset to the
		// current touch every frame. The target is the touch moved by its delta times sensitivity
		// times m. For example, delta x 2 with sensitivity 0.5 targets 100 px to the right.
		if (Input.touchCount == 1) {
			Touch t = Input.GetTouch(0);


			// Touches in the top strip of height 2 * btnsize are ignored.
			if (t.position.y > Screen.height - btnsize * 2)
				return;

			float x = t.position.x;
			float y = t.position.y;

			//save starting position and deltaPosition;
			mStartMousePos = new Vector2(x, y);
			mCameraStartT = Camera.main.transform.localToWorldMatrix;

			//rotation
			CameraRot1(x + t.deltaPosition.x * s * m, y + t.deltaPosition.y * s * m);

			mDoubleTouchDist = 0;
		}
		else if (Input.touchCount == 2) {
			Touch t2 = Input.GetTouch(1);
			Touch t1 = Input.GetTouch(0);
			//zoom from Both fingers distance
			if (t2.position.y > Screen.height - btnsize * 2)
				return;
			if (t1.position.y > Screen.height - btnsize * 2)
				return;

			if (mDoubleTouchDist == 0) {
				mDoubleTouchDist = (int)(t1.position - t2.position).magnitude;
			}

			// These are the negated frame deltas of each finger. Their dot product tells whether
			// the fingers move together (pan) or in opposite directions (zoom).
			Vector3 v2p = new Vector3(-t2.deltaPosition.x, -t2.deltaPosition.y, 0.0f);
			Vector3 v1p = new Vector3(-t1.deltaPosition.x, -t1.deltaPosition.y, 0.0f);

			{
				if (t1.phase == TouchPhase.Moved && t2.phase == TouchPhase.Moved) {
					int currentdist = (int)(t1.position - t2.position).magnitude;
					// Both values are ints, so this skips frames whose separation equals the one
					// from the first frame, not the previous frame.
					if (Mathf.Abs(currentdist - mDoubleTouchDist) < 1)
						return;

					//패치 : 2015-02-18 두개의 손가락방향이 반대인경우만 zoom, 같은 경우( 한류 tag 놀이)에는 pan을 수행
					float l1l2dotscalar = Vector3.Dot(v2p, v1p);

					if (Mathf.Abs(l1l2dotscalar) < 0.1f)
						return;

					if (l1l2dotscalar > 0.0f)
					{
						//pan
						Vector3 movedir = v2p * 2.0f * Camera.main.fieldOfView;
						Vector3 moved = Camera.main.transform.TransformPoint(movedir);
						movedir = moved - Camera.main.transform.position;
						mPan = mPan + movedir;
						Camera.main.transform.position =
							Camera.main.transform.position + movedir;

					}
					else {
						//zoom
						Vector2 tp = t2.position - t1.position;
						// Rebuilds the previous separation by undoing each delta. Only the sign of
						// the change is used, so each zoom frame changes field of view by a fixed
						// 15%.
						Vector2 tpold = (t2.position - t2.deltaPosition) - (t1.position - t1.deltaPosition);
						float difcurdist = (tp.magnitude - tpold.magnitude);

						float zoomparam = 0.15f;
						float span = Camera.main.fieldOfView * zoomparam;
						if (difcurdist < 0) {
							Camera.main.fieldOfView += span;
							if (Camera.main.orthographicSize <= 20)
								Camera.main.orthographicSize += 0.5f;
							Camera.main.fieldOfView = Mathf.Clamp(Camera.main.fieldOfView, 0.1f, 179.9f);
						}
						else {
							Camera.main.fieldOfView -= span;
							if (Camera.main.orthographicSize >= 1)
								Camera.main.orthographicSize -= 0.5f;
							Camera.main.orthographicSize = Mathf.Max(Camera.main.orthographicSize, 0.1f);
							Camera.main.fieldOfView = Mathf.Clamp(Camera.main.fieldOfView, 0.1f, 179.9f);
						}
					}
				}
			}
		}
		else {
			mDoubleTouchDist = 0;
			// A press counts only below the button strip and when no drag is running. The orbit
			// center becomes the hit point, or mPan if nothing is hit.
			if (Input.GetMouseButtonDown(0)) {
				if (Input.mousePosition.y < Screen.height - btnsize * 2 && !mMouseDown) {
					mMouseDown = true;
					float x = Input.mousePosition.x;
					float y = Input.mousePosition.y;
					if (!RotCenterFromHitPoint()) {
						mRotCenter = mPan;
					}
					mStartMousePos = new Vector2(x, y);
					mCameraStartT = Camera.main.transform.localToWorldMatrix;
				}
			}
			else if (Input.GetMouseButtonUp(0)) {
				mMouseDown = false;
			}
			// This also runs on the press frame, where start and current points coincide, so
			// CameraRot1 finds no axis and leaves the camera unchanged.
			if (mMouseDown) {
				float x = Input.mousePosition.x;
				float y = Input.mousePosition.y;
				CameraRot1(x, y);
			}
			// The camera position at the press is saved so each drag frame places the camera from
			// it rather than adding offsets.
			if (Input.GetMouseButtonDown(2)) {
				if (Input.mousePosition.y < Screen.height - btnsize * 2 && !mMiddleMouseDown) {
					mMiddleMouseDown = true;
					float x = Input.mousePosition.x;
					float y = Input.mousePosition.y;
					mStartMousePos = new Vector2(x, y);
					mStartCameraPos = Camera.main.transform.position;
					Debug.Log("down");
				}
			}
			else if (Input.GetMouseButtonUp(2)) {
				mMiddleMouseDown = false;
				float x = Input.mousePosition.x;
				float y = Input.mousePosition.y;

				// On release the whole drag is added to mPan at the drag's scale so the next orbit
				// centres on the panned point.
				Vector3 movedir = new Vector3(-x + mStartMousePos.x, -y + mStartMousePos.y, 0);
				Vector3 moved = Camera.main.transform.TransformPoint(movedir * 2 * Camera.main.fieldOfView);
				movedir = moved - Camera.main.transform.position;
				mPan = mPan + movedir;
				Debug.Log("up");
				mRotCenter = mPan;
			}
			if (mMiddleMouseDown) {
				float x = Input.mousePosition.x;
				float y = Input.mousePosition.y;

				// Uses the drag opposite to the mouse movement, scaled by 2 * fieldOfView, so a
				// wider view pans faster.
				Vector3 movedir = new Vector3(-x + mStartMousePos.x, -y + mStartMousePos.y, 0);
				Vector3 moved = Camera.main.transform.TransformPoint(movedir * 2 * Camera.main.fieldOfView);
				movedir = moved - Camera.main.transform.position;
				Debug.Log("dpan" + movedir.ToString());
				Camera.main.transform.position = mStartCameraPos + movedir;
			}
		}
	}

	void Pan() {
	}

	/// <summary>
	/// Both screen points become trackball vectors and are carried into world space by the saved
	/// camera matrix. The angle comes from acos of the normalised dot product and the axis from the
	/// cross product, so equal or parallel vectors leave the camera alone.
	/// </summary>
	void CameraRot1(float x, float y) {
		Vector3 v1 = ConvertXY(mStartMousePos.x, mStartMousePos.y);
		Vector3 v2 = ConvertXY(x, y);

		v1 = mCameraStartT.MultiplyPoint3x4(v1);
		v2 = mCameraStartT.MultiplyPoint3x4(v2);

		// den is zero when either vector has zero length, and dividing by it would be undefined.
		float den = v1.magnitude * v2.magnitude;
		if (den > 0) {
			float dist = Mathf.Acos(Vector3.Dot(v1, v2) / den);

			Vector3 normal = Vector3.Cross(v1, v2);
			if (normal.magnitude > 0 && Mathf.Abs(dist) > 0) {
				// Restoring the pose saved at the press first makes the rotation absolute to the
				// drag start rather than added every frame.
				Camera.main.transform.position = mCameraStartT.GetColumn(3);
				Camera.main.transform.rotation = QuaternionFromMatrix(mCameraStartT);
				Camera.main.transform.RotateAround(mRotCenter, normal / normal.magnitude, -dist * Mathf.Rad2Deg);
			}
		}
	}

	static void CreateLineMaterial() {
		if (!lineMaterial) {
			// Unity has a built-in shader that is useful for drawing
			// simple colored things.
			lineMaterial = new Material(
							"Shader \"Lines/Colored Blended\" {" +
							"SubShader { Pass { " +
							"    Blend SrcAlpha OneMinusSrcAlpha " +
							"    ZWrite Off Cull Off Fog { Mode Off } " +
							"    BindChannels {" +
							"      Bind \"vertex\", vertex Bind \"color\", color }" +
							"} } }"
			);
			lineMaterial.hideFlags = HideFlags.HideAndDontSave;
			lineMaterial.shader.hideFlags = HideFlags.HideAndDontSave;
		}
	}

	void OnPostRender() {
	}

	void CalcPositons() {
		Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);

		Object[] targets = FindObjectsOfType(typeof(Renderer));

		foreach (Renderer target in targets) {
			bounds.Encapsulate(target.bounds);
		}

		// calculate points and center based on the object bounds
		mCenter = bounds.center;
		Vector3 center = mCenter;
		Vector3 extents = bounds.extents;

		v3FrontTopLeft = new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z);  // Front top left corner
		v3FrontTopRight = new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z);  // Front top right corner
		v3FrontBottomLeft = new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z);  // Front bottom left corner
		v3FrontBottomRight = new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z);  // Front bottom right corner
		v3BackTopLeft = new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z);  // Back top left corner
		v3BackTopRight = new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z);  // Back top right corner
		v3BackBottomLeft = new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z);  // Back bottom left corner
		v3BackBottomRight = new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z);  // Back bottom right corner
	}

	/// <summary>
	/// Draws the accumulated pan point, the fallback orbit center, as a radius-100 sphere in the
	/// scene view.
	/// </summary>
	void OnDrawGizmos() {
		Gizmos.color = Color.magenta;
		Gizmos.DrawSphere(mPan, 100);
	}
}
