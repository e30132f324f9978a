/*
 * Computes forward kinematics for a tree of joints. Each node has a start transform mTstart
 * relative to its parent, either set directly or built from modified Denavit-Hartenberg parameters
 * by SetMdhParams. SetPosition records a joint value, UpdateLocalT turns it into mLocalT according
 * to mNodeType, and Fkine multiplies the parent's mAbsT by mLocalT, places the GameObject, then
 * recurses into mChildren. The recursion from the root keeps every parent's mAbsT current before
 * its children use it. A node with mInitialized false stops the recursion below it.
 */
using UnityEngine;
using System.Collections.Generic;

public class KineNode : MonoBehaviour {
	public Dictionary<string, GameObject> mLinks = new Dictionary<string,GameObject>();

	/// <summary>
	/// UpdateLocalT compares this against PRISMATIC_LINK, REVOLUTE_LINK, TURRET and SPINDLE. Any
	/// other value makes the local transform just mTstart.
	/// </summary>
	public string mNodeType = "FIXED_LINK";
	
	public KineNode mParentNode      = null;
	public List<KineNode> mChildren  = new List<KineNode>();

	public Matrix4x4 mAbsT;
	public Matrix4x4 mLocalT;
	public Matrix4x4 mTstart;
	public float mScaleFactor;
	public float mQstart;
	public Vector3 mDir;

	private float mPos;
	public float[] mPositions;
	public bool mInitialized = false;

	public string mAbsName;
	//mdh params
	public bool mbMdh = false;
	public float mConvFromDhFactor;
	public float mConvFromDhOffset;
	private float mA;
	private float mAlpha;
	private float mD;
	private float mTheta;

	private float mSinAlpha;
	private float mCosAlpha;
	private float mSinTheta;
	private float mCosTheta;
	
	/// <summary>
	/// Only stores the parent. It does not add this node to the parent's mChildren, and Fkine
	/// reaches children only through that list.
	/// </summary>
	public void SetParentObj(GameObject obj) {
		if (obj == null) {
			mParentNode = null;
			return;
		}
		KineNode parentNode = (KineNode)obj.GetComponent(typeof(KineNode));
		mParentNode = parentNode;
	}

	private float DegToRad(float v) {
		return v * Mathf.PI / 180f;
	}

	private float RadToDeg(float v) {
		return v * 180f / Mathf.PI;
	}

	/// <summary>
	/// Alpha and Theta arrive in degrees. The matrix is the modified DH product Rx(alpha),
	/// translate A along x, Rz(theta), translate D along z. Later calls rewrite only its theta or D
	/// entries.
	/// </summary>
	public void SetMdhParams(float A, float Alpha, float D, float Theta) {
		mA = A;
		mAlpha = DegToRad(Alpha);
		mD = D;
		mTheta = DegToRad(Theta);

		mSinAlpha = Mathf.Sin(mAlpha);
		mCosAlpha = Mathf.Cos(mAlpha);
		mSinTheta = Mathf.Sin(mTheta);
		mCosTheta = Mathf.Cos(mTheta);

		mTstart[0, 0] = mCosTheta;					mTstart[0, 1] = -mSinTheta;					mTstart[0, 2] = 0;			mTstart[0, 3] = mA;
		mTstart[1, 0] = mCosAlpha * mSinTheta;		mTstart[1, 1] = mCosAlpha * mCosTheta;		mTstart[1, 2] = -mSinAlpha;	mTstart[1, 3] = -mD * mSinAlpha;
		mTstart[2, 0] = mSinAlpha * mSinTheta;		mTstart[2, 1] = mSinAlpha * mCosTheta;		mTstart[2, 2] = mCosAlpha;	mTstart[2, 3] = mD * mCosAlpha;
		mTstart[3, 0] = 0;							mTstart[3, 1] = 0;							mTstart[3, 2] = 0;			mTstart[3, 3] = 1;

		mbMdh = true;
	}

	public static Quaternion QuaternionFromMatrix(Matrix4x4 m) {
		return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
	}

	// Use this for initialization
	void Start() {
		mPos = 0;
	}

	void OnLevelWasLoaded() {
	}
	
	/// <summary>
	/// Wraps by whole periods into [min, max]. With the defaults, 4 rad becomes 4 - 2π ≈ -2.28 rad.
	/// </summary>
	private float LimitAngle(float theta, float min = -Mathf.PI, float max = Mathf.PI, float period = 2 * Mathf.PI) {
		while (theta > max) theta -= period;
		while (theta < min) theta += period;
		return theta;
	}

	/// <summary>
	/// For a REVOLUTE_LINK MDH joint, pos is in degrees. The offset mConvFromDhOffset (also in
	/// degrees) is removed, the result is divided by mConvFromDhFactor, which must be nonzero, and
	/// then wrapped. For example, pos 90, offset 0 and factor -1 give -π/2, so sin is -1 and cos is
	/// 0. Only the cached sin and cos reach UpdateLocalT.
	/// </summary>
	public void SetPosition(float pos) {
		if (mbMdh) {
			if (mNodeType == "REVOLUTE_LINK") {
				mTheta = DegToRad(pos);
				float toDh = LimitAngle((mTheta - DegToRad(mConvFromDhOffset)) / mConvFromDhFactor, -Mathf.PI, Mathf.PI);

				mSinTheta = Mathf.Sin(toDh);
				mCosTheta = Mathf.Cos(toDh);
			}
			else {
				mD = pos;
			}
		}
		mPos = pos;
	}

	public static Matrix4x4 Left2Right(Matrix4x4 m) {
		return Plant.Left2Right(m);
	}

	void UpdateLocalT() {
		if (mNodeType == "PRISMATIC_LINK") {
			// mTstart is edited in place so its translation follows mD. Matrix4x4 is a struct, so
			// mLocalT gets a copy.
			if (mbMdh) {
				mTstart[1, 3] = -mD * mSinAlpha;
				mTstart[2, 3] = mD * mCosAlpha;
				mLocalT = mTstart;
			}
			else {
				mLocalT = mTstart;
				// The joint offset along mDir is expressed in the start frame. For example, mDir
				// (0,0,1), factor 1, mPos 10 and mQstart 0 map (0,0,10) through mTstart.
				Vector3 t = mTstart.MultiplyPoint3x4(mDir * mScaleFactor * (mPos - mQstart));
				mLocalT[0, 3] = t[0];
				mLocalT[1, 3] = t[1];
				mLocalT[2, 3] = t[2];
			}
		}
		else if (mNodeType == "REVOLUTE_LINK" ||
		         mNodeType == "TURRET" ||
		         mNodeType == "SPINDLE") {
			if (mbMdh) {
				//rebuild the rotation part from the sin/cos theta prepared in SetPosition()
				mTstart[0, 0] = mCosTheta;					mTstart[0, 1] = -mSinTheta;
				mTstart[1, 0] = mCosAlpha * mSinTheta;		mTstart[1, 1] = mCosAlpha * mCosTheta;
				mTstart[2, 0] = mSinAlpha * mSinTheta;		mTstart[2, 1] = mSinAlpha * mCosTheta;
				mLocalT = mTstart;
			}
			else {
				// AngleAxis takes degrees, so mScaleFactor * (mPos - mQstart) must be in degrees.
				// The rotation is applied after mTstart, in the joint's own frame.
				Quaternion qua = Quaternion.AngleAxis(mScaleFactor * (mPos - mQstart), mDir);
				mLocalT = mTstart * Matrix4x4.TRS(Vector3.zero, qua, Vector3.one);
			}
		}
		else {
			mLocalT = mTstart;
		}
	}

	// Update is called once per frame
	void Update() {
		if (!mInitialized)
			return;
		UpdateTransform();
	}


	void OnDrawGizmos() {
	}

	void OnDrawGizmosSelected() {
		if (mParentNode != null) {
			Gizmos.color = Color.yellow;
			Gizmos.DrawLine(mParentNode.transform.position, transform.position);
			var xv3 = new Vector3(1000, 0, 0);
			var yv3 = new Vector3(0, 1000, 0);
			var zv3 = new Vector3(0, 0, 1000);
			Matrix4x4 mirmat = Left2Right(mAbsT);
			xv3 = mirmat.MultiplyPoint3x4(xv3);

			yv3 = mirmat.MultiplyPoint3x4(yv3);

			zv3 = mirmat.MultiplyPoint3x4(zv3);

			Gizmos.color = Color.green;
			Gizmos.DrawLine(transform.position, xv3);
			Gizmos.color = Color.blue;
			Gizmos.DrawLine(transform.position, yv3);
			Gizmos.color = Color.red;
			Gizmos.DrawLine(transform.position, zv3);

		}
	}


	void UpdateTransform() {
		if (!mInitialized)
			return;
	}

	/// <summary>
	/// A root node ignores its own mLocalT and sits at the identity. Only the Transform receives
	/// the Left2Right result; mAbsT stays unconverted for the children.
	/// </summary>
	public void Fkine() {
		if (!mInitialized)
			return;
		UpdateLocalT();
		if (mParentNode != null) {
			mAbsT = mParentNode.mAbsT * mLocalT;
		}
		else {
			mAbsT = Matrix4x4.identity;
		}
		Matrix4x4 mirmat = Left2Right(mAbsT);
		transform.position = new Vector3(mirmat[0, 3], mirmat[1, 3], mirmat[2, 3]);
		transform.rotation = QuaternionFromMatrix(mirmat);

		//update recursively
		foreach (KineNode d in mChildren) {
			d.Fkine();
		}
	}
}
