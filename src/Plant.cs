/*
 * Loads a recorded machine simulation from a binary project file, builds the machine scene as
 * KineNode links and mesh-backed Shape objects, and replays it frame by frame under an
 * immediate-mode GUI. ReadSimFile reads the data in a fixed order: version, header, an embedded
 * XML kinematic description parsed by ReadEurekaXml, extra mesh shapes, then controllers, axes,
 * program texts, dependency sets, tool configurations, per-step samples, messages, tool nodes and
 * a tool library. Playback moves mPosIndex through the per-step arrays. UpdatePos pushes each axis
 * value, applies that step's configuration (swapping tool meshes and reparenting nodes), then runs
 * forward kinematics over machines and shapes. OnGUI draws either one modal screen or the main
 * toolbar, timeline and overlays, and DeleteAllObjects clears all shared state before each load.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Xml;

public partial class Plant:MonoBehaviour {

  /// <summary>
  /// Playback preferences edited on the settings screen and filled with defaults by Initialize.
  /// </summary>
  public struct Settings {
    /// <summary>
    /// Overlay detail, 0 to 4: 0 hides the overlay, 1 shows only the clock, 2 adds file and line
    /// per controller, 3 adds the configuration info text, 4 adds the source line itself.
    /// </summary>
    public int mCurPosInfoLevel;
    /// <summary>
    /// Number of samples IncPos advances per frame while playing; the settings scrollbar keeps it
    /// between 1 and 30.
    /// </summary>
    public int mSimSpeed;
    /// <summary>
    /// When true, Update restarts from sample 0 at the end instead of stopping.
    /// </summary>
    public bool mbLoop;
    /// <summary>
    /// Set by the settings scrollbar in the range 1 to 8.
    /// </summary>
    public int mSensitivity;
  };
  /// <summary>
  /// OnGUI draws nothing until Initialize has loaded the icons and set this flag.
  /// </summary>
  private       bool mbInitialized= false;
  public        Settings mSettings;
  
  //file browser
  [DllImport("WinUtil", EntryPoint = "BrowseFile")]
  private static extern System.IntPtr BrowseFile();
  /// <summary>
  /// Full paths of the .evdf files found by EnumFiles in mProjectDir; mSelectedFileList runs
  /// parallel to it with one check mark per entry, and both are rebuilt together so their lengths
  /// always match.
  /// </summary>
  private string[]    mFileList = null;
  private bool[]      mSelectedFileList = null;

  /// <summary>
  /// Pixel size of every toolbar button and the row height of the file lists; Initialize resets it
  /// to 80.
  /// </summary>
  public        int   btnsize=80;
  /// <summary>
  /// The flags below choose a modal screen; OnGUI tests edit, browse, settings, product info and
  /// upgrade in that order and draws only the first one set.
  /// </summary>
  public        bool  mbBrowseFile = false;
  public        bool  mbEditFile = false;
  public        bool  mbUpgradeRequired=false;
  public        bool  mbSettings = false;
  public        bool  mbShowProductInfo= false;


  /// <summary>
  /// When false, mesh data is still read past but no mesh objects are built, so the byte counter
  /// stays aligned with the stream.
  /// </summary>
  private bool  mbReadShapes = true;

  /// <summary>
  /// Text trail appended by ReadBytesWWW: "*" plus the byte count on success, "[" plus the error
  /// otherwise.
  /// </summary>
  private string        log=string.Empty;

  /// <summary>
  /// While true, Update advances the position every frame.
  /// </summary>
  private bool          mPlay = false;
  /// <summary>
  /// -1 means no load in progress; during sample reading it holds the fraction done, 0 to 1.
  /// </summary>
  public  float         mProgress = -1f;
  private string        mProgressLabel = string.Empty;
  /// <summary>
  /// "loading" while OpenProject runs; OnGUI draws the main panel only when this is "ready".
  /// </summary>
  public  string        mPhase = string.Empty;
  private bool          mbShowErrors = true;
  /// <summary>
  /// Root node of each machine read from the XML; Fkine starts from these, and a non-empty list
  /// enables the playback buttons.
  /// </summary>
  private List<KineNode> mMachines = new List<KineNode>();
  /// <summary>
  /// Start replaces this with the application data path plus "/Simulations/"; FullPath prefixes XML
  /// shape paths with it and the file browser lists it, so it must end with a slash.
  /// </summary>
  private string        mProjectDir = "C:/Unity3d/projdir/";
  /// <summary>
  /// Name of the machine and of the link whose children are being parsed; ReadShapeXml joins them
  /// into each shape's absolute name, and mNodeName is emptied for shapes that hang directly on the
  /// machine.
  /// </summary>
  private string        mMacName;
  private string        mNodeName;
  /// <summary>
  /// Box background used behind the timeline area in OnGUI.
  /// </summary>
  private Texture2D     nonTransparentTexture;

  /// <summary>
  /// Counts the .evdf files first and, on zero, installs empty arrays so the browser can draw an
  /// empty list; otherwise lists again and fills both arrays. The returned count and the array
  /// sizes come from the second listing.
  /// </summary>
  private int EnumFiles(string path) {
    DirectoryInfo dir = new DirectoryInfo(path);
    int count = 0;
    foreach(FileInfo f in dir.GetFiles("*.evdf")) {
      count++;
    }
    if (count == 0) {
      mFileList = new string[0];
      mSelectedFileList = new bool[0];
      return 0;
    }
    FileInfo[] files = dir.GetFiles("*.evdf");
    mFileList = new string[files.Length];
    mSelectedFileList = new bool[files.Length];
    for (int i = 0; i < files.Length; i++) {
      mFileList[i] = files[i].FullName;
      // Every selection starts cleared, so a fresh listing never carries over old check marks.
      mSelectedFileList[i] = false;
    }
    return files.Length;
  }

  /// <summary>
  /// One-pixel texture shared by all DrawQuad calls, created on first use.
  /// </summary>
  private Texture2D     mQuadTexture;
  /// <summary>
  /// Tints the shared pixel, uploads it with Apply and installs it as the box background; the box
  /// style keeps that texture after the call, so later GUI.Box calls draw with the same tint until
  /// another background is set.
  /// </summary>
  private void DrawQuad(Rect position, Color color) {
              if (mQuadTexture == null) { mQuadTexture = new Texture2D(1, 1); }
              Texture2D texture = mQuadTexture;
              texture.SetPixel(0,0,color);
              texture.Apply();
              GUI.skin.box.normal.background = texture;
              GUI.Box(position, GUIContent.none);
  }
  /// <summary>
  /// Dims the whole screen with 40% black behind each modal screen.
  /// </summary>
  private void DrawDarkbackground()
  {
    DrawQuad( new Rect(0,0,Screen.width,Screen.height),new Color(0,0,0,0.4f));
  }

  /// <summary>
  /// Routes by type: untyped messages print only when mbShowInfo is on (it starts off), "error"
  /// prints while mbShowErrors is on, "loadtool" always prints, and any other type such as
  /// "cfg_changes" is never printed.
  /// </summary>
  public void LogMsg(string s,string type=""){
    if (mbShowInfo && type == string.Empty) {
      Debug.Log(s);
    }
    if (mbShowErrors && type == "error") {
      Debug.Log(s);
    }
    if (type == "loadtool") {
      Debug.Log(s);
    }
  }

  /// <summary>
  /// Mirrors X to move data into Unity's left-handed frame; e.g. (1,2,3) becomes (-1,2,3). The mesh
  /// readers pair this with a swapped vertex order so triangles keep facing outwards.
  /// </summary>
  private Vector3 ConvertTriNormalToLeftHand(Vector3 dir) {
    return new Vector3(-dir.x,dir.y,dir.z);
  }

  private Vector3 ConvertTriVertexToLeftHand(Vector3 pos) {
    return new Vector3(-pos.x,pos.y,pos.z);
  }

  /// <summary>
  /// UVs pass through unchanged; the readers build them from the source x and z before mirroring.
  /// </summary>
  private Vector2 ConvertUVToLeftHand(Vector2 uv) {
    return uv;
  }

  /// <summary>
  /// Reads a 4-byte integer in machine byte order at counter and advances it by 4. With too few
  /// bytes left, e.g. Length 10 and counter 8, it returns false and leaves both counter and result
  /// untouched.
  /// </summary>
  bool ReadInt(ref byte[] bytes,ref int counter,ref int result) {
    int n=4;
    if (counter + n <= bytes.Length) {
      result = BitConverter.ToInt32(bytes, counter);
      counter += n;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Checks that count items of at least itemBytes each could still fit in the bytes left, before
  /// an array is sized from a count taken from the file. itemBytes is a long, so the product cannot
  /// overflow int: 1,000,000 items of 36 bytes need 36,000,000 bytes and fail against 1,000
  /// remaining. Negative counts fail too.
  /// </summary>
  private static bool CountFits(byte[] bytes,int counter,int count,long itemBytes) {
    return count >= 0 && count * itemBytes <= (long)bytes.Length - counter;
  }

  /// <summary>
  /// Same contract as ReadInt, for a 4-byte float.
  /// </summary>
  bool ReadFloat(ref byte[] bytes,ref int counter,ref float result) {
    int n=4;
    if (counter + n <= bytes.Length) {
      result = BitConverter.ToSingle(bytes, counter);
      counter += n;
      return true;
    }
    return false;
  }

  /// <summary>
  /// Adds filter, renderer and collider, gives the object a Diffuse material whose alpha is 1 -
  /// transparency (0.25 gives 0.75), and resets it to the world origin with the identity rotation.
  /// </summary>
  private void PrepareShapeObject(ref GameObject obj,Vector3 diffuse_color,float transparency){
    LogMsg("PrepareShapeObject "+obj.name,"");
    obj.AddComponent<MeshFilter>();
    obj.AddComponent<MeshRenderer>();
    obj.AddComponent<MeshCollider>();
    MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
    renderer.material = new Material(Shader.Find("Diffuse"));
    renderer.material.SetColor("_Color", new Color(diffuse_color.x,diffuse_color.y,diffuse_color.z,1.0f-transparency));
    renderer.enabled = true;
    obj.transform.position = new Vector3(0,0,0);
    obj.transform.rotation = new Quaternion(0,0,0,1);
  }

  /// <summary>
  /// Counts tool loads since the last reset; ResetSim and DeleteAllObjects zero it.
  /// </summary>
  int mLoadToolCounter=0;

  /// <summary>
  /// Used when a mesh is split into several chunks: each chunk gets its own child object marked
  /// with SubShape, carrying its own mesh and collider, under the given parent. DeleteAllObjects
  /// finds such children by that marker.
  /// </summary>
  private bool CreateShapeAsGameObject(string objname,ref GameObject parent,ref MeshStruct m,Vector3 diffuse_color, float transparency){
    GameObject obj = new GameObject("obj1");
    obj.name=objname;
    SubShape subshape = obj.AddComponent<SubShape>();
    subshape.mInitialized = true;
    PrepareShapeObject(ref obj,diffuse_color,transparency);
    obj.transform.parent  = parent.transform;
    Mesh mesh= CreateMesh(ref m);
    obj.GetComponent<MeshFilter>().mesh = mesh;
    obj.GetComponent<MeshCollider>().sharedMesh = mesh;
    return true;
  }

  /// <summary>
  /// Used for a mesh that fits in one chunk: the mesh goes straight onto the given object, so no
  /// child is created.
  /// </summary>
  private bool CreateShape(ref GameObject obj,ref MeshStruct m,Vector3 diffuse_color,float transparency){
    PrepareShapeObject(ref obj,diffuse_color,transparency);
    Mesh mesh= CreateMesh(ref m);
    obj.GetComponent<MeshFilter>().mesh = mesh;
    obj.GetComponent<MeshCollider>().sharedMesh = mesh;
    return true;
  }

  private bool ReadSTLAscii(System.IO.StreamReader sr,ref GameObject parent,Vector3 diffuse_color){
    return false;
  }
 
  /// <summary>
  /// Reads an int triangle count and then nine floats per triangle, three vertices with no stored
  /// normal. Triangles are cut into chunks of at most 20000, i.e. 60000 unshared vertices, under
  /// the 65535-vertex limit of Unity's default 16-bit index meshes. E.g. 45000 triangles become
  /// chunks of 20000, 20000 and 5000 as children obj1 to obj3, while 1500 triangles go onto the
  /// parent itself. A count of zero or less builds nothing and returns true.
  /// </summary>
  private bool ReadBinMesh(byte[] bytes,ref int counter,GameObject parent,Vector3 diffuse_color,float transparency){
    int    num_triangles =0;
    if( !ReadInt(ref bytes, ref counter, ref num_triangles)) return false;
    LogMsg("ReadBinMesh "+num_triangles.ToString()+ " triangles","");

    float[] v1x = new float[3];
    float[] v1y= new float[3];
    float[] v1z= new float[3];
    Vector3 dir = new Vector3(0,0,0);

    int remaining=num_triangles;
    int num_mesh_triangles=0;
    int nmesh = 1;
    // On running out of data mid-chunk the method returns false, but objects already built for
    // earlier chunks remain under the parent.
    while (remaining>0) {
      if (remaining > 20000) {
          num_mesh_triangles=20000;
      } else {
          num_mesh_triangles=remaining;
      }
      LogMsg("num_mesh_triangles="+num_mesh_triangles.ToString(),"");
      remaining-=num_mesh_triangles;
      LogMsg("remaining="+remaining.ToString(),"");

      MeshStruct m = new MeshStruct();
      m.vts = new Vector3[num_mesh_triangles*3];
      m.tris = new int[num_mesh_triangles*3];
      m.normals = new Vector3[num_mesh_triangles*3];
      m.uv = new Vector2[num_mesh_triangles*3];

      for(int i=0;i<num_mesh_triangles;i++) {
          int j = 0;
          for(j=0;j<3;j++) {
            if( !ReadFloat(ref bytes, ref counter, ref v1x[j])) return false;
            if( !ReadFloat(ref bytes, ref counter, ref v1y[j])) return false;
            if( !ReadFloat(ref bytes, ref counter, ref v1z[j])) return false;

            // Source vertex 1 is stored in slot 2 and vertex 2 in slot 1, so triangle (A,B,C)
            // becomes (A',C',B'); reversing the winding cancels the handedness flip of the X
            // mirror.
            if (j == 2) {
              m.vts[i * 3 + 1] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
            if (j == 1) {
              m.vts[i * 3 + 2] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
            if (j == 0) {
              m.vts[i * 3 + 0] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
	    // Every vertex is unshared, so the index list is simply 0,1,2,... over the chunk.
	    m.tris[i*3+j] = i*3+j;
	    // Planar UV from the source x and z of the unmirrored vertex.
	    m.uv[i*3+j] = ConvertUVToLeftHand(new Vector2(v1x[j],v1z[j]));
          }
          // The face normal is the normalized cross of the unmirrored edges B-A and C-A, then
          // mirrored. E.g. A(0,0,0), B(1,0,0), C(0,1,0) gives (0,0,1), which the mirror leaves as
          // is; a degenerate triangle yields a zero normal.
          Vector3 V = new Vector3(v1x[1]-v1x[0],v1y[1]-v1y[0],v1z[1]-v1z[0]);
          Vector3 W = new Vector3(v1x[2]-v1x[0],v1y[2]-v1y[0],v1z[2]-v1z[0]);
          dir = Vector3.Cross(V,W).normalized;
          j = 0;
          for(j=0;j<3;j++) {
            m.normals [i * 3 + j] = ConvertTriNormalToLeftHand(dir);
          }
      }
      string objname="obj"+nmesh.ToString();
      if (mbReadShapes) {
      	// A single chunk with nothing left over is put on the parent itself instead of a child.
      	if (nmesh == 1 && remaining==0) {
          CreateShape(ref parent,ref m,diffuse_color,transparency);
      	} else {
          CreateShapeAsGameObject(objname,ref parent,ref m,diffuse_color,transparency);
      	}
      }
      nmesh++;    
    }
    return true;
  }

  /// <summary>
  /// Parses one shape record: int id, string uid, string name, RGB floats, transparency, position
  /// (3 floats), rotation (4 floats, w first) and a ReadBinMesh mesh. Returns the new object, or
  /// null on any short read. The absolute name is the parent node's mAbsName plus "." plus the
  /// name, e.g. "M1.X" and "body" give "M1.X.body"; with no parent it is the bare name.
  /// </summary>
  private GameObject ReadShape(byte[] bytes, ref int counter,GameObject parent)
  {
    // The integer id is read only to keep the counter aligned; the string uid is what gets stored
    // and later matched by FindShapeByUid.
    int uid=0;
    if( !ReadInt(ref bytes, ref counter, ref uid)) return null;
    string uid_str=string.Empty;
    if( !ReadString(ref bytes, ref counter, ref uid_str)) {
      LogMsg("ReadShape cannot read shape uid","error");
      return null;
    }
    string sname=string.Empty;
    if( !ReadString(ref bytes, ref counter, ref sname)) {
      LogMsg("ReadShape cannot read shape name","error");
      return null;
    }

    Vector3 color;
    float v=0;
    if (!ReadFloat(ref bytes, ref counter, ref v)) {
      LogMsg("ReadShape cannot read diffuse color R","error");
      return null;
    }else{
      color.x=v;
    }
    if (!ReadFloat(ref bytes, ref counter, ref v)) {
      LogMsg("ReadShape cannot read diffuse color G","error");
      return null;
    }else{
      color.y=v;
    }
    if (!ReadFloat(ref bytes, ref counter, ref v)) {
      LogMsg("ReadShape cannot read diffuse color B","error");
      return null;
    }else{
      color.z=v;
    }

    float transparency=0;
    if (!ReadFloat(ref bytes, ref counter, ref transparency)) {
      LogMsg("ReadShape cannot read transparency","error");
      return null;
    }

    float p1=0;
    float p2=0;
    float p3=0;

    float q1=0;
    float q2=0;
    float q3=0;
    float q4=0;

    if (!ReadFloat(ref bytes, ref counter, ref p1)) { return null; }
    if (!ReadFloat(ref bytes, ref counter, ref p2)) { return null; }
    if (!ReadFloat(ref bytes, ref counter, ref p3)) { return null; }

    if (!ReadFloat(ref bytes, ref counter, ref q1)) { return null; }
    if (!ReadFloat(ref bytes, ref counter, ref q2)) { return null; }
    if (!ReadFloat(ref bytes, ref counter, ref q3)) { return null; }
    if (!ReadFloat(ref bytes, ref counter, ref q4)) { return null; }

    KineNode pnode = null;
    if(parent!=null) pnode= (KineNode)parent.GetComponent("KineNode");

    string absname = string.Empty;
    if(parent!=null){
	if(pnode!=null) {
	  absname = pnode.mAbsName;
	}
        // A parent without a KineNode still gets the dot, giving ".name".
        absname+="."+sname;
    }else{
      absname = sname;
    }
    GameObject  shape = new GameObject(absname);
    shape.AddComponent<Shape>();
    Shape shape_c = (Shape)shape.GetComponent("Shape");

    shape_c.mParentNode = pnode;
    shape_c.mAbsName = absname;
    shape_c.mUid = uid_str;

    // The record stores w first (q1) while Unity's constructor takes x, y, z, w, hence the
    // shuffle.
    Quaternion rot = new Quaternion(q2,q3,q4,q1);
    Vector3 scale = new Vector3(1,1,1);
    Vector3 translation = new Vector3(p1,p2,p3);
    // Local transform of the shape relative to its parent node, kept in mT with unit scale.
    shape_c.mT = Matrix4x4.TRS(translation, rot, scale);

    if (ReadBinMesh(bytes,ref counter,shape,color,transparency)){
      shape_c.mInitialized = true;
      return shape;
    }
    LogMsg("ReadShape cannot read mesh","error");
    // Destroying the shape also removes any mesh-chunk children already attached to it.
    UnityEngine.Object.DestroyImmediate(shape);
    return null;
  }

  /// <summary>
  /// Reads a binary STL: an 80-byte header, a triangle count, then per triangle a normal, three
  /// vertices and a 2-byte attribute, 50 bytes in all. Chunking, vertex reordering and mirroring
  /// follow ReadBinMesh. Unlike ReadBinMesh this does not test mbReadShapes; AddShapeToNode does
  /// that before calling.
  /// </summary>
  private bool ReadSTLBinary(byte[] bytes,GameObject parent,Vector3 diffuse_color,float transparency)
  {
    int    remaining=0;
    int    num_mesh_triangles=0;
    int    num_triangles=0;

    float[] v1x = new float[3];
    float[] v1y= new float[3];
    float[] v1z= new float[3];
    Vector3 dir = new Vector3(0,0,0);
    float n1=0,n2=0,n3=0;

    int num_bytes = bytes.Length;

    int counter=0;
    int skip=0;
    // Steps over the header byte by byte; a buffer shorter than 80 bytes leaves counter below 80
    // and is rejected.
    while (skip < 80 && skip < num_bytes) {
        skip++;
        counter++;
    }
    if(counter!=80) return false;

    if (!ReadInt(ref bytes, ref counter, ref num_triangles)) return false;
    remaining=num_triangles;
    int nmesh = 1;
    while (remaining>0) {
      if (remaining > 20000) {
          num_mesh_triangles=20000;
      } else {
          num_mesh_triangles=remaining;
      }
      LogMsg("num_mesh_triangles="+num_mesh_triangles.ToString(),"");
      remaining-=num_mesh_triangles;
      LogMsg("remaining="+remaining.ToString(),"");

      MeshStruct m = new MeshStruct();
      m.vts = new Vector3[num_mesh_triangles*3];
      m.tris = new int[num_mesh_triangles*3];
      m.normals = new Vector3[num_mesh_triangles*3];
      m.uv = new Vector2[num_mesh_triangles*3];

      for(int i=0;i<num_mesh_triangles;i++) {
          if( !ReadFloat(ref bytes, ref counter, ref n1)) return false;
          if( !ReadFloat(ref bytes, ref counter, ref n2)) return false;
          if( !ReadFloat(ref bytes, ref counter, ref n3)) return false;
          dir = new Vector3(n1,n2,n3);
          int j = 0;
          for(j=0;j<3;j++) {
            if( !ReadFloat(ref bytes, ref counter, ref v1x[j])) return false;
            if( !ReadFloat(ref bytes, ref counter, ref v1y[j])) return false;
            if( !ReadFloat(ref bytes, ref counter, ref v1z[j])) return false;

            // Left hand coordinates
            if (j == 2) {
              m.vts[i * 3 + 1] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
            if (j == 1) {
              m.vts[i * 3 + 2] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
            if (j == 0) {
              m.vts[i * 3 + 0] = ConvertTriVertexToLeftHand(new Vector3(v1x[j],v1y[j],v1z[j]));
            }
	    m.tris[i*3+j] = i*3+j;
	    m.uv[i*3+j] = ConvertUVToLeftHand(new Vector2(v1x[j],v1z[j]));
          }
          // The stored normal is used unless nearly zero (squared length below 1e-6, so length
          // below 0.001); then it is rebuilt from the vertices. A stored (0,0,2) is scaled to
          // (0,0,1).
          if (dir.sqrMagnitude < 1e-6f) {
          Vector3 V = new Vector3(v1x[1]-v1x[0],v1y[1]-v1y[0],v1z[1]-v1z[0]);
          Vector3 W = new Vector3(v1x[2]-v1x[0],v1y[2]-v1y[0],v1z[2]-v1z[0]);
          dir = Vector3.Cross(V,W).normalized;
          }else{
            dir/=Vector3.Magnitude(dir);
          }
          j = 0;
          for(j=0;j<3;j++) {
            m.normals [i * 3 + j] = ConvertTriNormalToLeftHand(dir);
          }
          // Skips the 2-byte attribute count; the next ReadFloat does the bounds check.
          counter++; counter++;
      }
      string objname="obj"+nmesh.ToString();
      if (nmesh == 1 && remaining==0) {
          CreateShape(ref parent,ref m,diffuse_color,transparency);
      } else {
          CreateShapeAsGameObject(objname,ref parent,ref m,diffuse_color,transparency);
      }
      nmesh++;
    }
    return true;
  }

  /// <summary>
  /// Fills a non-DH link: the rpy angles in degrees go through ZYXToQuat in Z, Y, X order (so xyz.z
  /// is applied first) to form mTstart with unit scale; direction, scale factor and start joint
  /// value are stored as given.
  /// </summary>
  private void PrepareKineNode(ref KineNode node, string nodetype, Vector3 pos, Vector3 xyz,float qstart,Vector3 dir,float scalefactor) {
    Vector3 scale = new Vector3(1,1,1);
    Quaternion Q = ZYXToQuat(xyz.z,xyz.y,xyz.x);

    node.mNodeType=nodetype;
    node.mTstart=Matrix4x4.TRS(pos, Q, scale);
    node.mDir = dir;
    node.mScaleFactor=scalefactor;
    node.mQstart=qstart;
    node.mInitialized = true;
  }
 
  /// <summary>
  /// Fills a DH link: the four DH values go to SetMdhParams, and the conversion factor and offset
  /// are stored; pos and xyz are not applied in this path.
  /// </summary>
  private void PrepareKineNodeMdh(ref KineNode node, string nodetype, Vector3 pos, Vector3 xyz,
                                      float A,float Alpha,float D,float Theta,float convFactor,float convOffset) {
    LogMsg("PrepareKineNodeMdh convf="+convFactor.ToString()+" convof="+convOffset.ToString(),"");

    node.mNodeType=nodetype;
    node.SetMdhParams(A,Alpha,D,Theta);
    node.mConvFromDhFactor = convFactor;
    node.mConvFromDhOffset = convOffset;
    node.mInitialized = true;
  }
 
  /// <summary>
  /// Each link builder makes a named object with a KineNode attached under the parent via
  /// SetParentObj; the joint kind is recorded afterwards as mNodeType.
  /// </summary>
  private GameObject AddPrismaticLink(string name,ref GameObject parent)
  {
    GameObject obj = new GameObject("obj1");
    obj.name=name;

    KineNode node = obj.AddComponent<KineNode>();
    node.SetParentObj(parent);
    
    return obj;
  }

  /// <summary>
  /// Same as a link, plus registration in mMachines, which makes the node a forward-kinematics root
  /// and enables the playback buttons.
  /// </summary>
  private GameObject AddMachineTool(string name,ref GameObject parent)
  {
    GameObject obj = new GameObject("obj1");
    obj.name=name;

    KineNode node = obj.AddComponent<KineNode>();
    node.SetParentObj(parent);

    mMachines.Add(node);

    return obj;
  }

  private GameObject AddRevoluteLink(string name,ref GameObject parent)
  {
    GameObject obj = new GameObject("obj1");
    obj.name=name;

    KineNode node = obj.AddComponent<KineNode>();
    node.SetParentObj(parent);
    
    return obj;
  }

  private GameObject AddFixedLink(string name,ref GameObject parent)
  {
    GameObject obj = new GameObject("obj1");
    obj.name=name;

    KineNode node = obj.AddComponent<KineNode>();
    node.SetParentObj(parent);
    
    return obj;
  }
    
  /// <summary>
  /// Coroutine that downloads a local file through WWW, copies the bytes into mFileBytes (null on
  /// error), notes the outcome in log, and then starts WaitForRequest to log the result.
  /// </summary>
  IEnumerator ReadBytesWWW(string path)
    {
        // Start a download of the given URL
        WWW www = new WWW("file://" + path);
      
        // Wait for download to complete
        yield return www;

        if (string.IsNullOrEmpty(www.error)) { 
          log+="*"+www.bytes.Length.ToString();
          mFileBytes = new byte[www.bytes.Length];
          www.bytes.CopyTo(mFileBytes, 0);
        } else {
          log+="["+www.error.ToString();
	  mFileBytes = null;
        }
        StartCoroutine(WaitForRequest(www));
    }
 
    /// <summary>
    /// Yields until the request is done, then logs the response text or the error.
    /// </summary>
    public IEnumerator WaitForRequest(WWW www) {
        yield return www;
        // check for errors
        if (www.error == null) { 
            LogMsg("WWW Ok!: " + www.text,"");
        } else {
            LogMsg("WWW Error: " + www.error,"error");
        }    
    }


  /// <summary>
  /// Shapes more than half transparent are skipped entirely: true is returned and the Shape object
  /// stays without a mesh. The loop spins on isDone so the bytes are ready synchronously; the
  /// coroutine only logs. Load errors are logged, and the result is still true.
  /// </summary>
  private bool Read_STL(string path,GameObject obj_root,Vector3 diffuse_color,float transparency){
    if (transparency > 0.5f) {
      return true;
    }
    byte[] bytes=null;
    LogMsg("read stl "+path,"");
    WWW www = new WWW("file://" + path);
    StartCoroutine(WaitForRequest(www));
    while (!www.isDone) { }
    bytes = www.bytes;
    
    if(!ReadSTLBinary(bytes,obj_root,diffuse_color,transparency)){
        LogMsg("Errore loading shape "+path,"error");
    }
    return true;
  }

  int mShapesCount=0;

  private GameObject AddShapeToNode(string name,ref GameObject parent,string path,Vector3 diffuse_color,float transparency){
    if(!System.IO.File.Exists(path)){
      return null;  
    } 
    GameObject shape = new GameObject("Shape");
    shape.name=name;
    Shape shape_c = shape.AddComponent<Shape>();
    shape_c.mParentNode = (KineNode)parent.GetComponent("KineNode");
    if(mbReadShapes){
    string ext=path;
    ext = ext.ToLower();
    if(!ext.Contains(".stl")){
      LogMsg(ext+" path2.Contains(.stl)==false","error");
      return null;  
    }
    path=path.Replace("\\","/");
    Read_STL(path,shape,diffuse_color,transparency);
    LogMsg("BIN STL "+name,"");
    }
    return shape;
  } 

  /// <summary>
  /// Plain concatenation, e.g. "parts/base.stl" becomes data path + "/Simulations/parts/base.stl".
  /// </summary>
  private string FullPath(string relpath){
    return mProjectDir + relpath;
  }


  /// <summary>
  /// Invariant culture so "1.5" parses with a dot whatever the system locale.
  /// </summary>
  static System.Globalization.CultureInfo invC = System.Globalization.CultureInfo.InvariantCulture;
  /// <summary>
  /// Parses an element whose text is six space-separated numbers, "x y z rx ry rz". E.g. "10 0 5 0
  /// 0 90" gives t=(10,0,5) and rpy=(0,0,90). A null node, any other token count (a double space
  /// yields an empty token) or a bad number returns false and leaves t and rpy unchanged.
  /// </summary>
  private bool ReadT(XmlNode node,ref Vector3 t,ref Vector3 rpy){
    if(node==null){ return false; }
    string[] strs = node.InnerXml.Split(' ');
    if(strs.Length!=6){ return false; }
    float[] v = new float[6];
    for(int i=0;i<6;i++){
      if(!float.TryParse(strs[i],NumberStyles.Float,invC,out v[i])){ return false; }
    }
    t = new Vector3(v[0],v[1],v[2]);
    rpy = new Vector3(v[3],v[4],v[5]);
    return true;
  }

  /// <summary>
  /// Builds one shape from XML. Shapes with VISIBLE="FALSE" are skipped but count as success. Only
  /// TYPE "FILE" loads geometry; any other type ends in false. The absolute name is machine.shape
  /// for machine-level assemblies and machine.link.shape inside a link. ReadAssemblyXml ignores the
  /// result, so one bad shape does not stop loading.
  /// </summary>
  private bool ReadShapeXml(XmlNode shape,GameObject link){
    Vector3 t = new Vector3(0,0,0);
    Vector3 rpy = new Vector3(0,0,0);
   
    string name = shape.Attributes["NAME"].Value;
    string type = shape.Attributes["TYPE"].Value;
    string visible = shape.Attributes["VISIBLE"].Value;
    if(visible=="FALSE"){
      return true;
    }
    LogMsg("reading shape "+name+" type="+type,"");

    GameObject  newobj=null;

    // Expects "R G B" as exactly three numbers.
    string diff_str = shape["DIFFUSE_COLOR"].InnerXml;
    string[] diff_strs = diff_str.Split(' ');
    if(diff_strs.Length!=3){ return false; }
    float diff_R = float.Parse(diff_strs[0],invC);
    float diff_G = float.Parse(diff_strs[1],invC);
    float diff_B = float.Parse(diff_strs[2],invC);
    Vector3 diffuse_color = new Vector3(diff_R,diff_G,diff_B);

    string trans_str = shape["TRANSPARENCY"].InnerXml;
    float transparency = float.Parse(trans_str,invC);
    LogMsg("transparency="+transparency.ToString(),"");

    if(type=="FILE"){
       string path= shape["PATH"].InnerXml;
       string fullpath = FullPath(path);
       newobj= AddShapeToNode(name,ref link,fullpath,diffuse_color,transparency);
    }
    if(newobj==null) return false;    
    LogMsg("Added shape "+name,"");

    XmlNode Tnode = shape["T"];
    if( !ReadT(Tnode,ref t,ref rpy)) { return false; }

    Shape newshape = (Shape)newobj.GetComponent("Shape");
    if (mNodeName == string.Empty) {
      newshape.mAbsName = mMacName + "." + name;
    } else {
      newshape.mAbsName = mMacName + "." + mNodeName + "." + name;
    }
    // Shape rotations use Unity's own Euler convention in degrees, unlike the explicit Z-Y-X
    // conversion used for links and machines.
    Quaternion rot = Quaternion.Euler(rpy.x,rpy.y,rpy.z);
    Vector3 scale = new Vector3(1,1,1);
    newshape.mT = Matrix4x4.TRS(t, rot, scale);

    newshape.mInitialized = true;

    return true;
  }

  /// <summary>
  /// Reads only SHAPE children and ignores each shape's result, so it always returns true.
  /// </summary>
  private bool ReadAssemblyXml(XmlNode assembly,GameObject link)
  {
    foreach(XmlNode node in assembly.ChildNodes){
      if (node.Name == "SHAPE") {
        ReadShapeXml(node,link);
      }
    }
    return true;
  }

  /// <summary>
  /// Creates one link under a machine. The PARENT attribute is looked up in the machine's mLinks,
  /// which holds only links already read, so a parent must come earlier in the document; otherwise
  /// the link hangs on the machine root. Fixtures, workpieces, tools and frames become fixed links,
  /// spindles and turrets revolute ones. Link names must be unique per machine, since the final Add
  /// into mLinks rejects a duplicate key.
  /// </summary>
  private bool ReadLinkXml(XmlNode link,GameObject machine)
  {
    KineNode machine_node = (KineNode)machine.GetComponent("KineNode");
    string name = link.Attributes["NAME"].Value;
    string link_parent_name = link.Attributes["PARENT"].Value;
    LogMsg("readlink "+name,"");
    GameObject  newlink=null;
    GameObject  parent_link = null;

    // E.g. PARENT="X" with X read earlier hangs this link on X; an unknown or empty name falls
    // back to the machine.
    if (!machine_node.mLinks.TryGetValue(link_parent_name,out parent_link)) {
      parent_link = machine;
    }

    if (link.Name == "PRISMATIC_LINK") {
      newlink = AddPrismaticLink(name, ref parent_link);
    } else if (link.Name == "REVOLUTE_LINK") {
      newlink = AddRevoluteLink(name, ref parent_link);
    } else if (link.Name == "FIXED_LINK") {
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "FIXTURE") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "WORKPIECE") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "SPINDLE") {
      //simulation objects are treated like links
      newlink = AddRevoluteLink(name, ref parent_link);
    } else if (link.Name == "TURRET") {
      //simulation objects are treated like links
      newlink = AddRevoluteLink(name, ref parent_link);
    } else if (link.Name == "TOOL") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "REFERENCE_FRAME") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "OBJECT_FRAME") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    } else if (link.Name == "TOOL_FRAME") {
      //simulation objects are treated like links
      newlink = AddFixedLink(name, ref parent_link);
    }
    // An unrecognized element name aborts the whole machine read.
    if(newlink==null){ 
      LogMsg("Link " + name + " not recognized", "error");
      return false; 
    }
    KineNode newlink_node = (KineNode)newlink.GetComponent("KineNode");
    // Set before the children are read, so shapes in this link's ASSEMBLY get machine.link.shape
    // names.
    mNodeName = name;
    // Absolute names are flat, machine plus link, whatever the depth: link Z under link X in
    // machine M1 is "M1.Z".
    newlink_node.mAbsName=mMacName+"."+name;
    
    Vector3 t = new Vector3(0,0,0);
    Vector3 rpy = new Vector3(0,0,0);
    float scalefactor=1.0f;
    float A=0;
    float Alpha=0;
    float D=0;
    float Theta=0;
    float convFactor=1;
    float convOffset=0;
    bool usedh = false;


    // DH parameters are read only when USEDH is exactly "TRUE".
    if(link.Attributes["USEDH"] != null && link.Attributes["USEDH"].Value=="TRUE") {
      usedh=true;
      LogMsg("MDH link","");
    }

    float qstart=0;
    //get denavit hartenberg params
    Vector3 direction=new Vector3(1,0,0);
    // Children are read in document order; if both T and T_START appear, the later one wins.
    foreach(XmlNode node in link.ChildNodes){
      if( node.Name == "T" || node.Name == "T_START"){
        if( !ReadT(node,ref t,ref rpy))   return false;
      }
      if(usedh){
        if(node.Name=="A")                    A=float.Parse(node.InnerXml,invC);
        if(node.Name=="ALPHA")                Alpha=float.Parse(node.InnerXml,invC);
        if(node.Name=="D")                    D=float.Parse(node.InnerXml,invC);
        if(node.Name=="THETA")                Theta=float.Parse(node.InnerXml,invC);
        if(node.Name=="DHCONV_FACTOR")        convFactor=float.Parse(node.InnerXml,invC);
        if(node.Name=="DHCONV_OFFSET")        convOffset=float.Parse(node.InnerXml,invC);
      }
      if(node.Name=="Q_START")                qstart=float.Parse(node.InnerXml,invC);
      // Unrecognized DIR types are logged and leave the previous direction, +X by default.
      if(node.Name=="DIR") {
        if (node.Attributes["TYPE"].Value == "X") {
          direction = new Vector3(1,0,0);
        } else if (node.Attributes["TYPE"].Value == "Y") {
          direction = new Vector3(0,1,0);
        } else if (node.Attributes["TYPE"].Value == "Z"){
          direction = new Vector3(0,0,1);
        } else if (node.Attributes["TYPE"].Value == "X_NEG") {
          direction = new Vector3(-1,0,0);
        } else if (node.Attributes["TYPE"].Value == "Y_NEG") {
          direction = new Vector3(0,-1,0);
        } else if (node.Attributes["TYPE"].Value == "Z_NEG"){
          direction = new Vector3(0,0,-1);
        } else {
          LogMsg("DIR TYPE NOT RECOGNIZED "+node.Attributes["TYPE"].Value,"error");
        }
      }
      if(node.Name=="SCALE_FACTOR") {
        scalefactor = float.Parse(node.InnerXml,invC);
      }
      // Assembly shapes are attached to the new link before the link's transform is prepared.
      if(node.Name=="ASSEMBLY")               { if(!ReadAssemblyXml(node,newlink)){ return false; } }
    }

    // DH links get only DH data; the T transform, direction, Q_START and scale factor go to
    // PrepareKineNode alone.
    if (usedh) {
      PrepareKineNodeMdh(ref newlink_node,link.Name,t,rpy,A,Alpha,D,Theta,convFactor,convOffset);
    } else {
      PrepareKineNode(ref newlink_node,link.Name,t,rpy,qstart,direction,scalefactor);
    }
    LogMsg("Added link "+newlink_node.mAbsName,"");

    machine_node.mLinks.Add(name,newlink);
    
    return true;
  }
   
  /// <summary>
  /// Creates a machine root under the plant, records the element name as its node type and makes it
  /// the current machine for naming. The T element is required and its angles go through ZYXToQuat
  /// like links. Links and assemblies are then read in document order, and any failing link aborts
  /// the machine.
  /// </summary>
  private bool ReadMachineXml(XmlNode node,GameObject parent)
  {
    string name = node.Attributes["NAME"].Value;
    Vector3 t = new Vector3(0,0,0);
    Vector3 rpy = new Vector3(0,0,0);

    LogMsg("Add machine "+name,"");
    GameObject  newlink=AddMachineTool(name,ref parent);
    KineNode kinenode = (KineNode)newlink.GetComponent("KineNode");
    kinenode.mNodeType = node.Name;
    mMacName = name;
    kinenode.mAbsName = name;
    XmlNode Tnode = node["T"];
    if( !ReadT(Tnode,ref t,ref rpy)) { return false; }
    Quaternion q = ZYXToQuat(rpy.z,rpy.y,rpy.x);
    Vector3 scale = new Vector3(1,1,1);
    kinenode.mTstart = Matrix4x4.TRS(t, q, scale);

    foreach(XmlNode lnode in node.ChildNodes) {
      if (lnode.Name == "PRISMATIC_LINK" || lnode.Name == "REVOLUTE_LINK" 
      ||  lnode.Name == "FIXED_LINK" 
      ||  lnode.Name == "FIXTURE" 
      ||  lnode.Name == "WORKPIECE" 
      ||  lnode.Name == "SPINDLE" 
      ||  lnode.Name == "TOOL" 
      ||  lnode.Name == "TURRET" 
      ||  lnode.Name == "REFERENCE_FRAME" 
      ||  lnode.Name == "OBJECT_FRAME" 
      ||  lnode.Name == "TOOL_FRAME") {
        if(!ReadLinkXml(lnode,newlink)){return false; }
      } else if (lnode.Name == "ASSEMBLY") {
        // Machine-level shapes get machine.shape names.
        mNodeName = string.Empty;
        if(!ReadAssemblyXml(lnode,newlink)){ return false; }
      }
    }
    
    kinenode.mInitialized = true;
    return true;
  }
    
  /// <summary>
  /// Loads a texture from the Resources folder; yields null if none has that name.
  /// </summary>
  Texture2D LoadTexture(string name){ return (Texture2D)Resources.Load(name,typeof(Texture2D));}

  private void PlayStep() {
    // A position of -1, before the first step, is treated as sample 0.
    int pos = Math.Max(mPosIndex,0);
    int nitems = mSimTime.Length;
    int[] lines = new int[mControllerCount];
    int[] files = new int[mControllerCount];
    for (int c = 0; c < mControllerCount; c++) {
      lines[c] = mLineIndex[c*nitems+pos];
      files[c] = mFileIndex[c*nitems+pos];
    }
    while (pos < nitems) {
      pos++;
      if (pos < nitems) {
        for (int c = 0; c < mControllerCount; c++) {
          if (lines[c] != mLineIndex[c*nitems+pos]) {
            mPosIndex = pos;
            UpdatePos();
            return;
          }
          if (files[c] != mFileIndex[c*nitems+pos]) {
            mPosIndex = pos;
            UpdatePos();
            return;
          }
        }
      }
    }
  }

  private void PlayStepBack() {
    int pos = Math.Max(mPosIndex,0);
    int nitems = mSimTime.Length;
    int[] lines = new int[mControllerCount];
    int[] files = new int[mControllerCount];
    for (int c = 0; c < mControllerCount; c++) {
      lines[c] = mLineIndex[c*nitems+pos];
      files[c] = mFileIndex[c*nitems+pos];
    }
    while (pos >= 0) {
      pos--;
      if (pos >= 0) {
        for (int c = 0; c < mControllerCount; c++) {
          if (lines[c] != mLineIndex[c*nitems+pos]) {
            mPosIndex = pos;
            UpdatePos();
            return;
          }
          if (files[c] != mFileIndex[c*nitems+pos]) {
            mPosIndex = pos;
            UpdatePos();
            return;
          }
        }
      }
    }
    mPosIndex = pos;
    UpdatePos();
  }

  /// <summary>
  /// Parses the embedded kinematic XML and builds every MACHINETOOL and ROBOT_CELL under each PLANT
  /// as a machine under the scene object named "Plant". It counts all SHAPE elements into
  /// mShapesCount and opens the progress display. The first failing machine aborts with false.
  /// </summary>
  private bool ReadEurekaXml(string xml) {
    LogMsg("ReadEurekaXml","");
    GameObject plant = GameObject.Find("Plant");
    XmlDocument doc = new XmlDocument();
    // With no resolver, external DTDs and entities are not fetched during parsing.
    doc.XmlResolver = null;
    doc.LoadXml(xml);
    XmlNodeList shapes = doc.GetElementsByTagName("SHAPE");
    mShapesCount = shapes.Count;
    mProgress = 0;
    mProgressLabel = "Loading scene";
    XmlNodeList plants = doc.GetElementsByTagName("PLANT");
    foreach(XmlNode plant_node in plants) {
      foreach(XmlNode node in plant_node.ChildNodes) {
        if (node.Name == "MACHINETOOL") {
          if(!ReadMachineXml(node,plant)) { return false; }
        }
        if (node.Name == "ROBOT_CELL") {
          if(!ReadMachineXml(node,plant)) { return false; }
        }
      }
    }
    // Runs after all machines exist so every node's child list reflects the final parents.
    UpdateNodeChildren();
    return true;
  }

  /// <summary>
  /// Splits "mac.node.shape" at the first two dots; the rest, dots included, is the shape, e.g.
  /// "M1.X.body.part" gives "M1", "X" and "body.part". The input needs at least two dots.
  /// </summary>
  private void SplitAbsName(string absname,ref string mac,ref string node,ref string shape) {
    int dot = -1;
    int start = 0;
    dot = absname.IndexOf('.',start);
    mac = absname.Substring(start,dot-start);
    start = dot+1;
    dot = absname.IndexOf('.',start);
    node = absname.Substring(start,dot-start);
    start = dot+1;
    shape = absname.Substring(start);
  }

  /// <summary>
  /// Linear scan of the scene's active objects for a Shape with the given uid; returns the first
  /// match or null.
  /// </summary>
  private GameObject FindShapeByUid(string uid) {
    object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
    foreach(GameObject obj in allobjects) {
      Shape shape = (Shape)obj.GetComponent("Shape");
      if(shape!=null && shape.mUid==uid) {
        return obj;
      }
    }
    return null;
  }

  /// <summary>
  /// Linear scan matching the absolute name of either a KineNode or a Shape; returns the first
  /// match or null. Each call walks the whole scene, so callers in loops pay that cost per item.
  /// </summary>
  private GameObject FindByAbsName(string absname) {
    object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
    foreach(GameObject obj in allobjects) {
      KineNode kinenode = (KineNode)obj.GetComponent("KineNode");
      Shape shape = (Shape)obj.GetComponent("Shape");
      if(kinenode!=null && kinenode.mAbsName==absname) {
        return obj;
      }
      if(shape!=null && shape.mAbsName==absname) {
        return obj;
      }
    }
    return null;
  }

  /// <summary>
  /// Toolbar and dialog icons, all filled by LoadButtons.
  /// </summary>
  private Texture2D     mPlayIcon;
  private Texture2D     mPauseIcon;
  private Texture2D     mStepIcon;
  private Texture2D     mStepBackIcon;
  private Texture2D     mSettingsIcon;
  private Texture2D     mBrowseProjIcon;
  private Texture2D     mRestartIcon;
  private Texture2D     mPrevMsgIcon;
  private Texture2D     mNextMsgIcon;
  private Texture2D     mLogoIcon;
  private Texture2D     mAlertIcon;
  private Texture2D     mSpeedIcon;
  private Texture2D     mThumbIcon;
  private Texture2D     mCancelIcon;
  private Texture2D     mBinIcon;
  private Texture2D     mEditIcon;
  private Texture2D     mLoopIcon;
  private Texture2D     mBackIcon;
  private Texture2D     mInfoIcon;
  private Texture2D     mOkIcon;
  private Texture2D     mCheckedIcon;
  private Texture2D     mUncheckedIcon;
  private Texture2D     mOptionalInfoIcon;
  private Texture2D     mSensitivityIcon;

  /// <summary>
  /// Per-controller text shown from overlay level 3 upward.
  /// </summary>
  public    struct  CtrlInfo{
    public  string  cfg_info_text;
  };

  /// <summary>
  /// A link that can hold tools; tool_index is the library entry currently mounted there, -1 for
  /// none, which LoadTool compares to skip reloading the same tool.
  /// </summary>
  public    struct  ToolNode{
    public  string mac;
    public  string name;
    public  int    tool_index;
  };

  /// <summary>
  /// One tool configuration: tools holds a library index per tool node (parallel to mToolNodes),
  /// ctrlinfo one text per controller, kinedep an index into mDepConfigs or -1.
  /// </summary>
  public    struct  Config{
    public  int[]    tools;
    public  CtrlInfo[] ctrlinfo;
    public  int     kinedep;
  };

  /// <summary>
  /// Position and rotation read by ReadTransform, with the quaternion stored x, y, z, w.
  /// </summary>
  public    struct  Pose{
    public  Vector3     p;
    public  Quaternion  q;
  };

  /// <summary>
  /// One dependency set as parallel arrays: node i is moved under kinenode_parent[i] with pose
  /// kinenode_pose[i], and shape j is moved under shape_node[j] with pose shapenode_pose[j].
  /// </summary>
  public    struct  KineDep{
    //transform of kinenode relative to parent
    public  string[]  kinenode;
    public  string[]  kinenode_parent;
    public  Pose[]      kinenode_pose;
    //transform of shape relative to kinenode
    public  string[]  shape;
    public  string[]  shape_node;
    public  Pose[]      shapenode_pose;
  };

  /// <summary>
  /// Serialized shape record in the layout ReadShape parses, kept raw until the tool is mounted.
  /// </summary>
  public struct ShapeStruct {
    public byte[]    mesh_bytes;
  };

  /// <summary>
  /// Library entry; LoadTool indexes mToolLib by array position, and the index field is only stored
  /// and logged.
  /// </summary>
  public struct EurekaTool {
    public  int         index;
    public  string      code;
    public  string      mac;
    public  ShapeStruct[] shapes;
  };
 
  private ToolNode[]    mToolNodes;
  /// <summary>
  /// The configuration currently applied to the scene. Its tool array is re-sized for every
  /// configuration read, so it ends with the size of the last one; ResetSim then marks every slot
  /// -1.
  /// </summary>
  private Config        mCurConfig;
  private Config[]      mConfigs;
  private KineDep[]     mDepConfigs;
  /// <summary>
  /// Number of program channels; it sets the stride of mLineIndex and mFileIndex and the rows in
  /// the overlay.
  /// </summary>
  private int           mControllerCount=0;
  /// <summary>
  /// Configuration index for each sample; a negative value clears all tools.
  /// </summary>
  private int[]         mCfg;

  
  private byte[]        mFileBytes;
  /// <summary>
  /// Flattened controller-major tables: the entry for controller c at sample i is at c * sample
  /// count + i.
  /// </summary>
  private int[]         mFileIndex=null;
  private int[]         mLineIndex=null;

  /// <summary>
  /// Axis nodes in the order their values appear in each sample.
  /// </summary>
  private KineNode[]    mAxesNodes=null;
  /// <summary>
  /// Simulated time in seconds per sample; its length is the sample count, and null means no
  /// simulation is loaded.
  /// </summary>
  private float[]       mSimTime=null;

  /// <summary>
  /// Current sample index, -1 before any step is shown.
  /// </summary>
  private int           mPosIndex = -1;
  /// <summary>
  /// Raised at start and after each OpenProject.
  /// </summary>
  public  bool          mResetCamera = false;

  /// <summary>
  /// One program file: its name and its text split into lines, indexed by the line numbers in
  /// mLineIndex.
  /// </summary>
  public struct FileContent {
    public string       name;
    public string[]     lines;
  };

  private FileContent[]    mFiles;
  private EurekaTool[]     mToolLib = null;

  /// <summary>
  /// One simulation message: simitem is the sample it belongs to, code 31 marks a collision, state
  /// is the user's check mark (0 or 1), and userinfo starts empty.
  /// </summary>
  public struct MsgInfo {
    public int        simitem;
    public string     text;
    public string     note;
    public int        code;
    public string     userinfo;
    public int        state;
  };

  /// <summary>
  /// Index of the message on show, -1 for none.
  /// </summary>
  private int       mCurMsg = -1;
  private MsgInfo[] mMessages = null;

  /// <summary>
  /// Loads the icons and sets defaults: full overlay (4), speed 1, no loop, sensitivity 2.
  /// mbInitialized is set last so OnGUI draws only after the icons exist.
  /// </summary>
  void Initialize(){
    btnsize = 80;
    LoadButtons();
    mSettings.mCurPosInfoLevel = 4;
    mSettings.mSimSpeed = 1;
    mSettings.mbLoop = false;
    mSettings.mSensitivity= 2;
    mbInitialized = true;
  }

  void LoadButtons(){
    mBackIcon = LoadTexture("back");
    mPlayIcon = LoadTexture("play");
    mRestartIcon = LoadTexture("restart");
    mPauseIcon= LoadTexture("pause");
    mStepIcon= LoadTexture("step");
    mStepBackIcon= LoadTexture("stepback");
    mSettingsIcon= LoadTexture("settings");
    mPrevMsgIcon= LoadTexture("prevmsg");
    mNextMsgIcon= LoadTexture("nextmsg");
    mLogoIcon = LoadTexture("logo");
    mAlertIcon = LoadTexture("alert");
    mCancelIcon = LoadTexture("cancel");
    mBrowseProjIcon = LoadTexture("browseproj");
    nonTransparentTexture = LoadTexture("nontransparent");
    mInfoIcon = LoadTexture("info");
    mOptionalInfoIcon  = LoadTexture("option_info");
    mSensitivityIcon  = LoadTexture("sensitiveness");
    mBinIcon  = LoadTexture("bin");
    mEditIcon  = LoadTexture("edit");
    mOkIcon  = LoadTexture("ok");
    mCheckedIcon  = LoadTexture("checked");
    mUncheckedIcon  = LoadTexture("unchecked");
    mThumbIcon  = LoadTexture("thumb");
    mSpeedIcon  = LoadTexture("speed");
    mLoopIcon  = LoadTexture("loop");
  }



  /// <summary>
  /// Sets the project folder, initializes the GUI, and opens the path given as first command-line
  /// argument (args[0] is the program itself), so a project can be opened at launch.
  /// </summary>
  void Start() {
    mPhase = "loading";
    LogMsg("WINDOWS","");
    mProjectDir = Application.dataPath + "/Simulations/";
    string[] args = System.Environment.GetCommandLineArgs ();
    Initialize();
    mPhase = "ready";
    mResetCamera = true;
    if(args.Length>1){ 
       OpenProject(args[1]);
    }
  }

  /// <summary>
  /// Matches by GameObject name, which for links is the plain link name from the XML.
  /// </summary>
  GameObject FindLink(string name)  {
    return GameObject.Find(name);
  }

  /// <summary>
  /// Reads an int byte length and then that many UTF-8 bytes: 03 00 00 00 'a' 'b' 'c' gives "abc"
  /// and advances the counter by 7. A negative or over-long length is logged and returns false,
  /// with the length prefix already consumed.
  /// </summary>
  bool  ReadString(ref byte[] bytes,ref int counter,ref string result) {
     int    n=4;
     if (!ReadInt(ref bytes, ref counter, ref n)) {
          return false;
     }
     if (n >= 0 && n <= bytes.Length - counter) {
          result = string.Empty;
          byte[] s = new byte[n];
          for (int j = 0; j < n; j++) {
            s[j] = bytes[counter + j];
          }
          result = Encoding.UTF8.GetString(s);
          counter += n;
          return true;
     }
     LogMsg("ReadString counter+n = "+(counter+n).ToString()+" >= bytes.Length = "+bytes.Length,"error");
     return false;
  }

  /// <summary>
  /// Reads seven floats (28 bytes), position then quaternion x, y, z, w; result is written only
  /// after all seven succeed.
  /// </summary>
  bool ReadTransform(ref byte[] bytes,ref int counter,ref Pose result)
  {
     float tx=0;
     float ty=0;
     float tz=0;
     float qx=0;
     float qy=0;
     float qz=0;
     float qw=0;
     if (!ReadFloat(ref bytes, ref counter, ref tx)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref ty)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref tz)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref qx)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref qy)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref qz)) {
       return false; 
     }
     if (!ReadFloat(ref bytes, ref counter, ref qw)) {
       return false; 
     }
     result.p = new Vector3(tx,ty,tz);
     result.q = new Quaternion(qx,qy,qz,qw);
     return true; 
  }

  /// <summary>
  /// Reads a count and then, per shape, its parent's absolute name, a child count that is read only
  /// to keep the counter aligned, and a ReadShape record. A parent that cannot be found is logged
  /// and the shape is still built, as a root object carrying its bare name; a failed record aborts.
  /// </summary>
  bool  ReadKineShapes(ref byte[] bytes,ref int counter) {
    int     n_of_shapes=0;

      if(!ReadInt(ref bytes,ref counter,ref n_of_shapes)) {
        return false;
      }
      LogMsg("ReadKineShapes of "+n_of_shapes.ToString()+" shapes","");
      for (int i = 0; i < n_of_shapes; i++) {
        string parent_absname=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref parent_absname)) {
          return false;
        }
        int n_of_children = 0;
        if(!ReadInt(ref bytes,ref counter,ref n_of_children)) {
          return false;
        }

        GameObject  parent = FindByAbsName(parent_absname);
        if(parent==null){
          LogMsg("ReadKineShapes "+parent_absname+" not found","error");
        }
        GameObject  newShape = ReadShape(bytes,ref counter,parent);
        if(newShape==null){
          return false;
        }
      }
      return true;
  }

  /// <summary>
  /// The kinematic XML is stored as one length-prefixed string.
  /// </summary>
  bool  ReadKineXml(ref byte[] bytes,ref int counter) {
    string kine_xml=string.Empty;
    if(!ReadString(ref bytes,ref counter,ref kine_xml)) {
      return false;
    }
    return ReadEurekaXml(kine_xml);
  }
  
  /// <summary>
  /// Consumes four strings and discards them; only their framing is checked.
  /// </summary>
  bool  ReadHeader(ref byte[] bytes,ref int counter) {
    string extension=string.Empty;
    if(!ReadString(ref bytes,ref counter,ref extension)) {
       return false;
    }
    string name=string.Empty;
    if(!ReadString(ref bytes,ref counter,ref name)) {
       return false;
    }
    string timestamp=string.Empty;
    if(!ReadString(ref bytes,ref counter,ref timestamp)) {
       return false;
    }
    string numbers=string.Empty;
    if(!ReadString(ref bytes,ref counter,ref numbers)) {
       return false;
    }
    return true;
  }

  /// <summary>
  /// Negates row 1, the Y row, of a copy of the matrix; e.g. translation (1,2,3) becomes (1,-2,3).
  /// Matrix4x4 is a struct, so the caller's value is not changed.
  /// </summary>
  public static Matrix4x4 Left2Right(Matrix4x4 m)
  {
    m[1,0] = -m[1,0];
    m[1,1] = -m[1,1];
    m[1,2] = -m[1,2];
    m[1,3] = -m[1,3];
    
    return m; 
  }

  public struct MeshStruct {
    public Vector3[] vts; 
    public int[]     tris; 
    public Vector3[] normals;
    public Vector2[] uv;
  };

  /// <summary>
  /// Vertices are assigned before triangles because Unity checks triangle indices against the
  /// current vertex count when they are set.
  /// </summary>
  Mesh CreateMesh(ref MeshStruct m) {
    Mesh mesh = new Mesh();
    mesh.Clear();

    mesh.vertices = m.vts;
    mesh.normals = m.normals;
    mesh.uv = m.uv;
    mesh.triangles = m.tris;

    return mesh;
  }


  /// <summary>
  /// Degrees to radians, e.g. 90 becomes π/2.
  /// </summary>
  static float DegToRad(float v) {
    return v*Mathf.PI/180.0f;
  }

  /// <summary>
  /// Rebuilds a rotation from the matrix's Z column as forward and Y column as up.
  /// </summary>
  public static Quaternion QuaternionFromMatrix(Matrix4x4 m) {
    return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
  }

  /// <summary>
  /// Builds Rz(z)·Ry(y)·Rx(x) element by element from radians and converts it to a quaternion. E.g.
  /// z=π/2, y=x=0 gives columns (0,1,0), (-1,0,0), (0,0,1), a 90° turn about Z.
  /// </summary>
  private static Quaternion ZYXToQuat(Vector3 zyx) {
    //code to transform euler in quaternion, currently unity is doing it wrong
    Matrix4x4 T0 = Matrix4x4.TRS(new Vector3(0,0,0),Quaternion.Euler(0.0f,0f,0.0f),new Vector3(1,1,1));
    // The vector holds z first, then y, then x.
    float z = zyx[0];
    float y = zyx[1];
    float x = zyx[2];
    T0[0,0] = Mathf.Cos(z)*Mathf.Cos(y);
    T0[1,0] = Mathf.Sin(z)*Mathf.Cos(y);
    T0[2,0] = -Mathf.Sin(y);

    T0[0,1] = Mathf.Cos(z)*Mathf.Sin(y)*Mathf.Sin(x)-Mathf.Sin(z)*Mathf.Cos(x);
    T0[1,1] = Mathf.Sin(z)*Mathf.Sin(y)*Mathf.Sin(x)+Mathf.Cos(z)*Mathf.Cos(x);
    T0[2,1] = Mathf.Cos(y)*Mathf.Sin(x);

    T0[0,2] = Mathf.Cos(z)*Mathf.Sin(y)*Mathf.Cos(x)+Mathf.Sin(z)*Mathf.Sin(x);
    T0[1,2] = Mathf.Sin(z)*Mathf.Sin(y)*Mathf.Cos(x)-Mathf.Cos(z)*Mathf.Sin(x);
    T0[2,2] = Mathf.Cos(y)*Mathf.Cos(x);

    return QuaternionFromMatrix(T0);
  }

  /// <summary>
  /// Degree overload with arguments in Z, Y, X order; callers pass (rpy.z, rpy.y, rpy.x).
  /// </summary>
  private static Quaternion ZYXToQuat(float rz,float ry,float rx) {
    float z = DegToRad(rz);
    float y = DegToRad(ry);
    float x = DegToRad(rx);
    return ZYXToQuat(new Vector3(z,y,x));
  }
 
  /// <summary>
  /// Inverse of ZYXToQuat: returns (z, y, x) in radians from the rotation matrix.
  /// </summary>
  static Vector3 ToZYX(Quaternion q) {
    //using homogenous transform being updated only with rotation matrix which is ok because
    //origin of rotation frame is near the origin of the world frame...
    Matrix4x4 T = Matrix4x4.TRS(new Vector3(0,0,0),q,new Vector3(1,1,1));
    Vector3   eul = new Vector3(0,0,0);
    
    // When T[0,0] and T[1,0] are both near zero the Y angle is about ±90° and Z cannot be
    // separated from X, so Z is fixed at 0 and the rest goes into X.
    if (Mathf.Abs (T [0, 0]) < 0.000001f && Mathf.Abs (T [1, 0]) < 0.000001f) {
      eul [0] = 0;
      eul [1] = Mathf.Atan2 (-T [2, 0], T [0, 0]);
      eul [2] = Mathf.Atan2 (-T [1, 2], T [1, 1]);
    }else{
      eul [0] = Mathf.Atan2( T [1, 0], T [0, 0]);
      float sh = Mathf.Sin (eul [0]);
      float ch = Mathf.Cos (eul [0]);
      eul [1] = Mathf.Atan2 (-T [2, 0], ch * T [0, 0] + sh * T [1, 0]);
      eul [2] = Mathf.Atan2 (sh * T [0, 2] - ch * T [1, 2],ch * T [1, 1] - sh * T [0, 1]);
    }
    return eul;
  }

  /// <summary>
  /// Loads a whole project file in a fixed order; any short read or impossible count returns false,
  /// which OpenProject turns into the upgrade screen. Every count taken from the file is checked
  /// with CountFits against the smallest size its items can have before an array is allocated. On
  /// success ResetSim clears the tool state and the progress display is closed.
  /// </summary>
  bool ReadSimFile(string path)
  {

      WWW www = new WWW("file://" + path);
      LogMsg("SimFile: " + www.url,"");
      try {
      StartCoroutine(WaitForRequest(www));
      } catch (Exception e) {
            LogMsg("WWW Error: " + e.Message,"error");
      }    
      // Spins until the download finishes so the bytes can be parsed synchronously.
      while (!www.isDone) { }
      byte[] bytes = www.bytes;

    int version=0;
    int counter=0;
    // Reset first, so a failed load leaves no position selected.
    mPosIndex = -1;
    if(!ReadInt(ref bytes,ref counter,ref version)) {
      return false;
    }
    // Versions above 1 are rejected.
    if(version>1) {
      return false;
    }
    if ( !ReadHeader(ref bytes,ref counter)) {
      LogMsg("can not read header!","error");
      return false;
    }
    if ( !ReadKineXml(ref bytes,ref counter)) {
      LogMsg("ReadKineXml failed!","error");
      return false;
    }
    if ( !ReadKineShapes(ref bytes,ref counter)) {
      LogMsg("ReadKineShapes failed!","error");
      return false;
    }

    int num_of_controllers = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_of_controllers)) {
      return false;
    }
    if(!CountFits(bytes,counter,num_of_controllers,1)) {
      return false;
    }
    mControllerCount=num_of_controllers;
    int num_of_axis = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_of_axis)) {
      return false;
    }
    LogMsg("*simfile ver="+version.ToString()+" nc="+num_of_controllers.ToString()+"na="+num_of_axis.ToString(),"");

    // Each axis needs at least its 4-byte name length.
    if(!CountFits(bytes,counter,num_of_axis,4)) {
      return false;
    }
    mAxesNodes = new KineNode[num_of_axis];

    for(int i=0;i<num_of_axis;i++) {
       string axis_absname = string.Empty;
       if(!ReadString(ref bytes,ref counter,ref axis_absname)) {
         return false;
       }
       LogMsg("axis:"+axis_absname,"");
       // Axis names are looked up by object name, so they must match the link names from the XML.
       GameObject obj = FindLink(axis_absname);
       KineNode obj_kine = (KineNode)obj.GetComponent("KineNode");
       mAxesNodes[i]=obj_kine;
    }

    int num_of_files = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_of_files)) {
      return false;
    }
    // Each file needs at least a name length and a line count, 8 bytes.
    if(!CountFits(bytes,counter,num_of_files,8)) {
      return false;
    }
    mFiles = new FileContent[num_of_files];

    for(int i=0;i<num_of_files;i++) {
       string filename= string.Empty;
       if(!ReadString(ref bytes,ref counter,ref filename)) {
         return false;
       }
       mFiles[i] = new FileContent();
       mFiles[i].name = filename;
       int num_of_lines = 0;

       if(!ReadInt(ref bytes,ref counter,ref num_of_lines)) {
         return false;
       }
       if(!CountFits(bytes,counter,num_of_lines,4)) {
         return false;
       }
       mFiles[i].lines = new string[num_of_lines];

       for(int j=0;j<num_of_lines;j++) {
         string filetext=string.Empty;
         if(!ReadString(ref bytes,ref counter,ref filetext)) {
           return false;
         }
         mFiles[i].lines[j] = filetext;
       }

       LogMsg("file:"+filename,"");

    }

    int num_of_dep_cfg = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_of_dep_cfg)) {
      return false;
    }

    // Each dependency set holds at least two counts, 8 bytes.
    if(!CountFits(bytes,counter,num_of_dep_cfg,8)) {
      return false;
    }
    mDepConfigs = new KineDep[num_of_dep_cfg];
    for (int i=0;i< num_of_dep_cfg;i++) {
      int numkinenodes = 0;
      if(!ReadInt(ref bytes,ref counter,ref numkinenodes)) {
	return false;
      }
      // Each entry holds two string lengths plus a 28-byte transform: 4 + 4 + 28 = 36.
      if(!CountFits(bytes,counter,numkinenodes,36)) {
        return false;
      }
      mDepConfigs[i].kinenode = new string[numkinenodes];
      mDepConfigs[i].kinenode_parent = new string[numkinenodes];
      mDepConfigs[i].kinenode_pose  = new Pose[numkinenodes];
      for (int j=0;j< numkinenodes;j++) {
        string kine_name=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref kine_name)) {
	  return false;
        }
        mDepConfigs[i].kinenode[j] = kine_name;
        string kine_parname=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref kine_parname)) {
      	  return false;
        }
        mDepConfigs[i].kinenode_parent[j] = kine_parname;
	Pose kinepose= new Pose();
        if(!ReadTransform(ref bytes,ref counter,ref kinepose)){
	  return false;
        }
        mDepConfigs[i].kinenode_pose[j] = kinepose;
      }
      int numshapes = 0;
      if(!ReadInt(ref bytes,ref counter,ref numshapes)) {
	return false;
      }
      if(!CountFits(bytes,counter,numshapes,36)) {
        return false;
      }
      mDepConfigs[i].shape = new string[numshapes];
      mDepConfigs[i].shape_node = new string[numshapes];
      mDepConfigs[i].shapenode_pose  = new Pose[numshapes];
      for (int j=0;j< numshapes;j++) {
        string shape_name=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref shape_name)) {
          return false;
        }
        mDepConfigs[i].shape[j] = shape_name;
        string shapenode_name=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref shapenode_name)) {
          return false;
        }
        Pose shapenode_pose = new Pose();
        mDepConfigs[i].shape_node[j] = shapenode_name;
        if (!ReadTransform(ref bytes,ref counter,ref shapenode_pose)) {
          return false;
        }
        mDepConfigs[i].shapenode_pose[j] = shapenode_pose;
      }
    }

    int nconfigs = 0;
    
    if(!ReadInt(ref bytes,ref counter,ref nconfigs)) {
      return false;
    } 
    LogMsg("nconfigs "+nconfigs.ToString(),"");
    // Each configuration holds at least three ints: tool count, dependency index and info count.
    if(!CountFits(bytes,counter,nconfigs,12)) {
      return false;
    }
    mConfigs = new Config[nconfigs];
    for (int i=0;i< nconfigs;i++) {
      int ntools =0;
      if(!ReadInt(ref bytes,ref counter,ref ntools)) {
        return false;
      }
      if(!CountFits(bytes,counter,ntools,4)) {
        return false;
      }
      mConfigs[i].tools = new int[ntools];
      for (int j=0;j< ntools;j++) {
          int n=0;
          if(!ReadInt(ref bytes,ref counter,ref n)) {
            return false;
          }
	  LogMsg("cfg  "+i.ToString()+"tindex="+n.ToString(),"");
          mConfigs[i].tools[j]=n;
      }
      int kindep_index=0;
      if(!ReadInt(ref bytes,ref counter,ref kindep_index)) {
        return false;
      }
      mConfigs[i].kinedep=kindep_index;
      // Rebuilt on each pass, so only the last configuration's tool count and the controller count
      // shape mCurConfig.
      mCurConfig.tools = new int[ntools];
      mCurConfig.ctrlinfo = new CtrlInfo[mControllerCount];

      int ninfo=0;
      if(!ReadInt(ref bytes,ref counter,ref ninfo)) {
        return false;
      }
      if(!CountFits(bytes,counter,ninfo,4)) {
        return false;
      }
      mConfigs[i].ctrlinfo = new CtrlInfo[ninfo];
      for (int j=0;j< ninfo;j++) {
        string ss=string.Empty;
        if(!ReadString(ref bytes,ref counter,ref ss)) {
          return false;
        }
        mConfigs[i].ctrlinfo[j].cfg_info_text=ss;
      }
    }

    int nitems = 0;
    if(!ReadInt(ref bytes,ref counter,ref nitems)) {
      return false;
    }
    LogMsg("reading "+nitems.ToString()+" items","");
    
    // Each sample holds 4 bytes per axis, 8 per controller (line and file) and 8 more for
    // configuration and time; with 3 axes and 2 controllers that is 12 + 16 + 8 = 36 bytes, so
    // 1000 samples need 36000 bytes left.
    if(!CountFits(bytes,counter,nitems,4L*num_of_axis+8L*num_of_controllers+8L)) {
      return false;
    }
    mLineIndex= new int[num_of_controllers*nitems];
    mFileIndex= new int[num_of_controllers*nitems];
  
    mSimTime = new float[nitems];
    // Each axis node keeps its own value per sample, read later by UpdatePos.
    for (int i=0;i < num_of_axis;i++) {
      mAxesNodes[i].mPositions = new float[nitems];
    }
    mCfg = new int[nitems];
    for (int i=0;i< nitems;i++) {
      SetProgress((float)i / nitems);
      //position of each axis
      for (int ax=0;ax < num_of_axis;ax++) {
        float val=0;
        if(!ReadFloat(ref bytes,ref counter,ref val)) {
          return false;
        }
        mAxesNodes[ax].mPositions[i]=val;
      } 
      int cfg=0;
      if(!ReadInt(ref bytes,ref counter,ref cfg)) {
        return false;
      }
      mCfg[i]=cfg;
      if(i<10) LogMsg("cfg "+cfg.ToString(),"");
      for(int j=0;j <  num_of_controllers;j++) {
        int line_index = 0;
        if(!ReadInt(ref bytes,ref counter,ref line_index)) {
          return false;
        }
        mLineIndex[j*nitems+i] = line_index;
        int file_index = 0;
        if(!ReadInt(ref bytes,ref counter,ref file_index)) {
          return false;
        }
        mFileIndex[j*nitems+i] = file_index;
      }
      float simtime = 0;
      if(!ReadFloat(ref bytes,ref counter,ref simtime)) {
        return false;
      }
      mSimTime[i]=simtime;
    }

    int num_of_messages = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_of_messages)) {
      return false;
    }
    LogMsg("reading "+num_of_messages.ToString()+" messages","");
    // Each message holds two ints and two string lengths, 16 bytes.
    if(!CountFits(bytes,counter,num_of_messages,16)) {
      return false;
    }
    mMessages = new MsgInfo[num_of_messages];
    for (int i=0;i< num_of_messages;i++) {
      int simitem = 0;
      if(!ReadInt(ref bytes,ref counter,ref simitem)) {
        LogMsg("Can't read message simitem: "+i.ToString(),"error");
        return false;
      }
      int msgcode = 0;
      if(!ReadInt(ref bytes,ref counter,ref msgcode)) {
        LogMsg("Can't read message msg_code: "+i.ToString(),"error");
        return false;
      }
      string msgtext = string.Empty;
      if(!ReadString(ref bytes,ref counter,ref msgtext)) {
        LogMsg("Can't read message text: "+i.ToString(),"error");
        return false;
      }
      string msgnote= string.Empty;
      if(!ReadString(ref bytes,ref counter,ref msgnote)) {
        LogMsg("Can't read message note: "+i.ToString(),"error");
        return false;
      }
      mMessages[i].simitem=simitem;
      mMessages[i].code=msgcode;
      mMessages[i].text=msgtext;
      mMessages[i].note=msgnote;
      mMessages[i].state = 0;
      mMessages[i].userinfo=string.Empty;
    }

    int num_tool_nodes = 0;
    if(!ReadInt(ref bytes,ref counter,ref num_tool_nodes)) {
      LogMsg("Can't read message tools_nodes","error");
      return false;
    }
    LogMsg("tools_nodes "+num_tool_nodes.ToString(),"");
    // Each tool node holds two string lengths, 8 bytes.
    if(!CountFits(bytes,counter,num_tool_nodes,8)) {
      return false;
    }
    mToolNodes = new ToolNode[num_tool_nodes];
    for (int i=0;i< num_tool_nodes;i++) {
      string s1 = string.Empty;
      if(!ReadString(ref bytes,ref counter,ref s1)) {
        LogMsg("Can't read toolnode_mac: "+i.ToString(),"error");
        return false;
      }
      string s2 = string.Empty;
      if(!ReadString(ref bytes,ref counter,ref s2)) {
        LogMsg("Can't read toolnode_name: "+i.ToString(),"error");
        return false;
      }
      mToolNodes[i].mac=s1;
      mToolNodes[i].name=s2;
      // No tool is mounted yet.
      mToolNodes[i].tool_index=-1;
    }

    int num_tools= 0;
    if(!ReadInt(ref bytes,ref counter,ref num_tools)) {
      LogMsg("Can't read message tools_count","error");
      return false;
    }
    LogMsg("tools_count "+num_tools.ToString(),"");
    // Each tool holds an index, two string lengths and a shape count, 16 bytes.
    if(!CountFits(bytes,counter,num_tools,16)) {
      return false;
    }
    mToolLib = new EurekaTool[num_tools];
    for (int i=0;i< num_tools;i++) {
      int tool_index=0;
      if(!ReadInt(ref bytes,ref counter,ref tool_index)) {
        LogMsg("Can't read tool_index","error");
        return false;
      }
      string s1 = string.Empty;
      if(!ReadString(ref bytes,ref counter,ref s1)) {
        LogMsg("Can't read tool_code: "+i.ToString(),"error");
        return false;
      }
      string s2 = string.Empty;
      if(!ReadString(ref bytes,ref counter,ref s2)) {
        LogMsg("Can't read tool_mac: "+i.ToString(),"error");
        return false;
      }
      mToolLib[i].index=tool_index;
      LogMsg("add tool "+tool_index.ToString(),"");
      mToolLib[i].mac=s2;
      mToolLib[i].code=s1;
      int num_shapes=0;
      if(!ReadInt(ref bytes,ref counter,ref num_shapes)) {
        return false;
      }
      if(!CountFits(bytes,counter,num_shapes,4)) {
        return false;
      }
      mToolLib[i].shapes = new ShapeStruct[num_shapes];
      LogMsg("tool shapes = "+num_shapes.ToString(),"");
      for(int j=0;j<num_shapes;j++) {
        int num_shape_bytes=0;
        if(!ReadInt(ref bytes,ref counter,ref num_shape_bytes)) {
          return false;
        }
        LogMsg("num_shape_bytes = "+num_shape_bytes.ToString(),"");
        // The bytes are copied raw; ReadShape parses them only when the tool is mounted.
        if(!CountFits(bytes,counter,num_shape_bytes,1)) {
          return false;
        }
        mToolLib[i].shapes[j].mesh_bytes = new byte[num_shape_bytes];
        for(int k=0;k<num_shape_bytes;k++) {
          mToolLib[i].shapes[j].mesh_bytes[k]=bytes[counter];
          counter++;
        }
      }
    }
    // Runs after the tool nodes exist, since it unloads each tool slot through LoadTool.
    ResetSim();
    SetProgress(-1);
    Debug.Log("letto");
    mbUpgradeRequired = false;
    return true;
  }

  /// <summary>
  /// Clears the applied configuration: no dependency set, every tool slot unloaded and set to -1,
  /// and every info text emptied. Axis values and mPosIndex are left alone.
  /// </summary>
  private void ResetSim() {
    int t=0;

    mCurConfig.kinedep=-1;

    if (mCurConfig.tools != null) {
      for(t=0;t< mCurConfig.tools.Length;t++) {
        mCurConfig.tools[t]=-1;
        LoadTool(-1,t);
      }
    }
    if (mCurConfig.ctrlinfo != null) {
      for(t=0;t< mCurConfig.ctrlinfo.Length;t++) {
        mCurConfig.ctrlinfo[t].cfg_info_text="";
      }
    }
    mLoadToolCounter = 0;
  }

  /// <summary>
  /// At or past the end it returns to sample 0, clears the configuration and stops; otherwise it
  /// moves ahead by the speed. E.g. 100 samples at speed 30: 90 becomes 120, which Update then
  /// treats as the end.
  /// </summary>
  void IncPos() {
    if (mSimTime == null) {
      return;
    }
    if (mPosIndex >= mSimTime.Length) {
      mPosIndex = 0;
      ResetSim();
      mPlay = false;
      Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }else{
      mPosIndex += mSettings.mSimSpeed;
    }
  }

  /// <summary>
  /// Mounts library tool toolindex on tool node toolpos, or just empties the slot for -1. A request
  /// for the tool already mounted returns at once; -1 always clears. Clearing removes every Shape
  /// whose parent node is that link, not only shapes of an earlier tool, then each stored record of
  /// the new tool is parsed under the link.
  /// </summary>
  private void LoadTool(int toolindex,int toolpos) {
     string chain_tool_name = mToolNodes[toolpos].name;
     if(toolindex>=0){
     if(toolindex==mToolNodes[toolpos].tool_index){
       return;
     }
     }
     mToolNodes[toolpos].tool_index=toolindex;
 
     GameObject link_ptr = FindLink(chain_tool_name);
     LogMsg("LoadTool index="+toolindex.ToString()+",pos="+toolpos.ToString()+" childcount="+link_ptr.transform.childCount.ToString(),"loadtool");
    
     //destroy old tool
     List<GameObject> objs = FindShapesWithParentNode(chain_tool_name);
     foreach(GameObject shape_obj in objs) {
        DestroyImmediate(shape_obj); 
     }

     if(toolindex<0){
       return;
     }

     LogMsg("LoadTool code="+mToolLib[toolindex].code.ToString(),"loadtool");
     int numshapes=mToolLib[toolindex].shapes.Length;
     mLoadToolCounter+=1;

     for(int i=0;i< numshapes;i++) {
        byte[] bytes = mToolLib[toolindex].shapes[i].mesh_bytes;
        // Each record sits in its own buffer, so parsing restarts at offset 0.
        int counter = 0;
        ReadShape(bytes,ref counter,link_ptr);
     }

  }

  /// <summary>
  /// Applies the configuration of one sample. A negative index unloads every slot and blanks the
  /// info texts. Otherwise each slot whose tool differs is reloaded, the info texts are copied, and
  /// the dependency set is applied if it changed; all of this runs inside the per-slot loop.
  /// </summary>
  private void LoadConfig(int cfg) {
    if (mCurConfig.tools == null) {
      return;
    }
    LogMsg("loadcfg "+cfg.ToString()+"pos="+mPosIndex.ToString()+"-"+mCurConfig.tools.Length.ToString(),"");
    for(int i=0;i< mCurConfig.tools.Length;i++) {
       if(cfg<0) {
         LoadTool(-1,i);
         mCurConfig.kinedep=-1;
       mCurConfig.tools[i]=-1;
       for (int n = 0; n < mCurConfig.ctrlinfo.Length; n++) {
         mCurConfig.ctrlinfo[n].cfg_info_text="";
       }
       }else{
        LogMsg("cfg t "+i.ToString()+"="+mCurConfig.tools[i].ToString()+"->"+mConfigs[cfg].tools[i].ToString(),"");

        if(mCurConfig.tools[i]!=mConfigs[cfg].tools[i]) {
          LoadTool(mConfigs[cfg].tools[i],i);
          mCurConfig.tools[i]=mConfigs[cfg].tools[i];
        } 
        for (int n = 0; n < mCurConfig.ctrlinfo.Length; n++) {
         mCurConfig.ctrlinfo[n].cfg_info_text=mConfigs[cfg].ctrlinfo[n].cfg_info_text;
        }
        // LoadKineDepCfg records the new index, so later slots in the loop skip it.
        if(mCurConfig.kinedep!=mConfigs[cfg].kinedep) {
          LoadKineDepCfg(mConfigs[cfg].kinedep);
        }
      }
    }
  }

  /// <summary>
  /// Applies a dependency set: each listed shape, found by uid, is moved to its new node with a new
  /// local pose, and each listed node gets a new parent and start transform. Child lists are then
  /// rebuilt and the index recorded. -1 does nothing.
  /// </summary>
  private void LoadKineDepCfg(int index) {
    if(index==-1) {
      return;
    }
    LogMsg("LoadKineDepCfg "+index.ToString(),"cfg_changes");
    int numitems = mDepConfigs[index].shape.Length;
    int numkine = mDepConfigs[index].kinenode.Length;
    //find all shapes and change parent and t
    for(int i=0;i< numitems;i++) {
      string  shape_uid = mDepConfigs[index].shape[i];
      string  shapenode_absname = mDepConfigs[index].shape_node[i];
      GameObject kinenode1 = FindByAbsName(shapenode_absname);
      KineNode kinenode_comp = (KineNode)kinenode1.GetComponent("KineNode");
      GameObject shapenode = FindShapeByUid(shape_uid);
      if(shapenode == null) {
        LogMsg(shape_uid+" not found","error");
      }else{
        Shape shape_comp = (Shape)shapenode.GetComponent("Shape");
        shape_comp.mParentNode= kinenode_comp;
        Pose p = mDepConfigs[index].shapenode_pose[i];
        // Copies the stored rotation component by component, x, y, z, w.
        Quaternion rot = new Quaternion(p.q[0],p.q[1],p.q[2],p.q[3]);
        Vector3 scale = new Vector3(1,1,1);
        shape_comp.mT= Matrix4x4.TRS(p.p,rot,scale);
      }
    }
    for(int i=0;i< numkine;i++) {
      string  kinenode_absname = mDepConfigs[index].kinenode[i];
      string  kinenode_parentabsname = mDepConfigs[index].kinenode_parent[i];
      GameObject  kinenode = FindByAbsName(kinenode_absname);
      GameObject  kinenode_parent = FindByAbsName(kinenode_parentabsname);
      if(kinenode!=null) {
        if (kinenode_parent != null) {
          KineNode child_node = (KineNode)kinenode.GetComponent("KineNode");
          child_node.SetParentObj(kinenode_parent);
        }
        Pose p = mDepConfigs[index].kinenode_pose[i];
        Quaternion rot = new Quaternion(p.q[0],p.q[1],p.q[2],p.q[3]);
        Vector3 scale = new Vector3(1,1,1);
        KineNode kinenode1 = (KineNode)kinenode.GetComponent("KineNode");
        if (kinenode1 != null) {
          // Moving joints keep their own start transform; only fixed kinds take the new pose.
          if (kinenode1.mNodeType == "REVOLUTE_LINK"
          ||  kinenode1.mNodeType == "PRISMATIC_LINK" 
          ||  kinenode1.mNodeType == "TURRET" 
          ||  kinenode1.mNodeType == "SPINDLE") {
            LogMsg("node type "+kinenode1.mNodeType+" not allowed","error");
          } else {
            kinenode1.mTstart = Matrix4x4.TRS(p.p,rot,scale);
          }
        }
      }
    }
    // Child lists must reflect the new parents before the next forward-kinematics pass.
    UpdateNodeChildren();
    mCurConfig.kinedep=index;
  }

  /// <summary>
  /// Shows sample mPosIndex: each axis takes its stored value, the sample's configuration is
  /// applied, then forward kinematics runs. The configuration comes before Fkine so reparented
  /// nodes and new tools are placed in the same frame. Out-of-range positions do nothing.
  /// </summary>
  private void UpdatePos() {
    if(mPosIndex<0) {
      return;
    }
    if(mSimTime==null) {
      return;
    }
    if(mPosIndex>=mSimTime.Length){ return; }

    if(mAxesNodes!=null) {
      for (int i = 0; i < mAxesNodes.Length; i++) {
        if(mAxesNodes[i].mPositions==null){ continue; }
        if(mAxesNodes[i].mPositions.Length==0){ continue; }
        if(mPosIndex>=mAxesNodes[i].mPositions.Length){ continue; }
        mAxesNodes[i].SetPosition(mAxesNodes[i].mPositions[mPosIndex]);
      }
      int cfg = mCfg[mPosIndex];
      LoadConfig(cfg);
      Fkine();
    }
  }

  /// <summary>
  /// Escape quits. While playing it advances, shows the sample, and at the end either wraps to 0
  /// (loop) or stops and restores the screen sleep setting. A step that overshoots the end is
  /// skipped by UpdatePos and then handled here.
  /// </summary>
  void Update () {
  	if (Input.GetKey ("escape")){
		Application.Quit();
    }
    if(mPlay) {
      IncPos();
      UpdatePos();
      if (mSimTime != null) {
        if (mPosIndex >= mSimTime.Length) {
          if (mSettings.mbLoop) {
            mPosIndex = 0;
            ResetSim();
          }else{
            mPlay=false;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            mPosIndex = 0;
            ResetSim();
          }
        }
      }
    }
  } 

  /// <summary>
  /// Draws one controller's rows at the current sample and returns the y of the last row drawn:
  /// file and line, then the info text from level 3, then the source line at level 4. Level 1 draws
  /// nothing. Font size is restored before each return.
  /// </summary>
  private float DrawOverlayChannel(float x,float y,int c,int mx,int cy,int text_height) {
    if(mSettings.mCurPosInfoLevel==1) return y;
    int oldsize = GUI.skin.box.fontSize;
    GUI.skin.box.fontSize = text_height;
    GUI.skin.box.alignment  = TextAnchor.MiddleLeft;
    GUI.backgroundColor = new Color(0, 0, 0, 0);
    int lfile_curtext = mFileIndex[c*mSimTime.Length+mPosIndex];
    string lCurFile = mFiles[lfile_curtext].name;
    int lline_curtext = mLineIndex[c*mSimTime.Length+mPosIndex];

    string lLineNumberText=string.Empty;
    // With more than one controller each row is tagged, e.g. "[CH2] main.nc, 12".
    if(mControllerCount>1) {
      lLineNumberText = "[CH" + (c+1).ToString() + "] ";    
    }
    lLineNumberText += lCurFile+", "+lline_curtext.ToString();

    GUI.color = Color.cyan;
    GUI.Box(new Rect(x,y,Screen.width-2*mx,cy),lLineNumberText);

    if(mSettings.mCurPosInfoLevel==2) {
      GUI.skin.box.fontSize = oldsize;
      return y;
    }
    float wmax = Screen.width;
    // While a message panel is on screen the text rows stop at mid-screen so they do not run under
    // it.
    if(mMessages != null) {
      if(mCurMsg >= 0 && mCurMsg < mMessages.Length) {
        wmax = Screen.width/2-x;
      }
    }
    GUI.color = Color.green;
    y+=cy;
    if (mCurConfig.ctrlinfo != null) {
      GUI.Box(new Rect(x,y,wmax,cy),mCurConfig.ctrlinfo[c].cfg_info_text);
    }

    if(mSettings.mCurPosInfoLevel==3) {
      GUI.skin.box.fontSize = oldsize;
      return y;
    }
    string lLine=string.Empty;
    // A line index beyond the file's length shows an empty row.
    if(lline_curtext<mFiles[lfile_curtext].lines.Length){
      lLine = mFiles[lfile_curtext].lines[lline_curtext];
    }
    GUI.color = Color.white;
    y+=cy;
    GUI.Box(new Rect(x,y,wmax,cy),lLine);
    GUI.skin.box.fontSize = oldsize;
    return y;
  }

  /// <summary>
  /// Draws the clock and then each controller's rows, returning the y reached; returns 0 when
  /// nothing is loaded.
  /// </summary>
  private float DrawOverlay(float y) {
    if (mSimTime == null) {
      return 0;
    } 
    if(mPosIndex >= 0 && mPosIndex < mSimTime.Length) {
      int mx = 5;
      int x = mx;
      int text_height = 24;
      int cy = text_height+text_height/2;
      // Whole seconds as hh:mm:ss: 3725.6 truncates to 3725, giving 01:02:05.
      int seconds=(int)mSimTime[mPosIndex]%60;
      int minutes = (int)mSimTime[mPosIndex]/60%60;
      int hours = (int)mSimTime[mPosIndex]/3600;
      string time=
String.Format("{0:00}:{1:00}:{2:00}", hours, minutes, seconds);
      int oldsize = GUI.skin.box.fontSize;
      GUI.skin.box.fontSize = text_height;
      GUI.skin.box.alignment  = TextAnchor.MiddleLeft;
      GUI.backgroundColor = new Color(0, 0, 0, 0);

      GUI.color = Color.yellow;
      GUI.Box(new Rect(x,y,Screen.width-2*mx,cy),time);


      GUI.color = Color.green;
      for (int c = 0; c < mControllerCount; c++) {
        y += cy;
        y = DrawOverlayChannel(x, y, c,mx,cy,text_height);
      }
      GUI.skin.box.fontSize = oldsize;
    }
    return y;
  }

  /// <summary>
  /// Draws the current message in a dimmed panel from x to the right edge: a check-box button
  /// toggling its state, the text (collisions, code 31, show "CRASH"), then the note. Text and note
  /// rows each get a third of the remaining height. Label font size is restored.
  /// </summary>
  private float DrawMsg(int imsg,float x,float y){
    
      string s = mMessages[imsg].text;
      if(mMessages[imsg].code==31) {
        s = "CRASH";
      }

      int oldsize=GUI.skin.label.fontSize;
      GUI.skin.label.fontSize= 30;

      y+=10;
      float start_x= x;
      float wpad = 10;
      float w = Screen.width-start_x-wpad;
      GUI.backgroundColor = new Color(0, 0, 0, 0.4f);
      GUI.Box(new Rect(x,y,w,Screen.height-y-wpad),"");

      GUI.backgroundColor = new Color(0, 0, 0, 0);

      GUI.color = Color.white;
      y+=wpad;
      //ok button
      if(mMessages[imsg].state==0) {
        if (GUI.Button(new Rect(x+wpad,y,btnsize/2,btnsize/2),mUncheckedIcon,string.Empty)) {
          mMessages[imsg].state=1;
        }
      }
      if(mMessages[imsg].state==1) {
        if (GUI.Button(new Rect(x+wpad,y,btnsize/2,btnsize/2),mCheckedIcon,string.Empty)) {
          mMessages[imsg].state=0;
        }
      }
      
      float skip = 2*wpad + btnsize/2;
      x=start_x+skip;

      GUI.color = Color.yellow;

      float rh= (Screen.height-y-wpad)/3;

      w = Screen.width-start_x-wpad-skip;
      GUI.Label(new Rect(x,y,w,rh),s);

      GUI.skin.label.fontSize=20;
      GUI.color = Color.green;
      x=start_x+wpad;
      y+=rh;
      s = mMessages[imsg].note;
      GUI.Label(new Rect(x,y,w,rh),s);

      GUI.color = Color.white;
      x=start_x+wpad;
      y+=rh;
      s = mMessages[imsg].userinfo;

      GUI.skin.label.fontSize=oldsize;

      return y;
  }

  /// <summary>
  /// Modal screen with three text lines over a dimmed background; the back button closes it.
  /// </summary>
  private void ShowProductInfo(){
    int oldsize=GUI.skin.label.fontSize;
    GUI.skin.label.fontSize= 30;


    DrawDarkbackground();
    int x=btnsize/2;
    int y=btnsize/2;
    GUI.Label (new Rect(x,y,Screen.width,btnsize),"EurekaMobile 1.2");
    y+=btnsize;
    GUI.Label (new Rect(x,y,Screen.width,btnsize),"by Example Vendor srl");
    y+=btnsize;
    GUI.Label (new Rect(x,y,Screen.width,btnsize),"http://www.vendor.example");

    GUI.skin.label.fontSize=oldsize;

    if (GUI.Button(new Rect(Screen.width/2-btnsize/2,Screen.height-btnsize,btnsize,btnsize),mBackIcon,string.Empty)) {
        Debug.Log("mmmm");
        mbShowProductInfo = false;
        return;
    }
  } 


  /// <summary>
  /// Shown after a failed load; the back button clears the flag.
  /// </summary>
  private void ShowUpgradeRequired(){

    int oldsize=GUI.skin.label.fontSize;
    GUI.skin.label.fontSize= 40;
    
    DrawDarkbackground();

    int x=btnsize/2;
    int y=btnsize/2;
    GUI.Box(new Rect(Screen.width/2-btnsize/2,y,Screen.width,Screen.height),mAlertIcon,string.Empty);
    y+=btnsize*2;
    GUI.color = Color.yellow;
    GUI.skin.label.alignment = TextAnchor.MiddleCenter;
    GUI.Label (new Rect(x,y,Screen.width,btnsize),"Upgrade required");
    y+=btnsize;
    GUI.skin.label.fontSize=oldsize;

    if (GUI.Button(new Rect(Screen.width/2-btnsize/2,Screen.height-btnsize,btnsize,btnsize),mBackIcon,string.Empty)) {
        mbUpgradeRequired=false;
        return;
    }
  } 

  /// <summary>
  /// Collects every Shape whose parent node is the object with the given name; if no object has
  /// that name, the list stays empty.
  /// </summary>
  private List<GameObject>  FindShapesWithParentNode(string obj_node_name){
     List<GameObject> objs = new List<GameObject>();
     GameObject obj_node_ptr = FindLink(obj_node_name);
     object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
     foreach(GameObject obj in allobjects) {
        Shape  shape = (Shape)obj.GetComponent("Shape");
        if(shape!=null) {
          KineNode   parent = shape.mParentNode;
          if(parent!=null){
            if(parent.gameObject == obj_node_ptr) {
              objs.Add(obj);
            }
          }
        }
     }
     return objs;
  }

  /// <summary>
  /// Stops every shape's blinking before a new collision is highlighted.
  /// </summary>
  private void RemoveBlinkFromAllObjects(){
     object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
     foreach(GameObject obj in allobjects) {
        Shape  shape = (Shape)obj.GetComponent("Shape");
        if(shape!=null) {
          shape.SetBlink(false);
        }
     }
  }

  /// <summary>
  /// Acts only when the index changes. Blinking is cleared, and for a collision the text after the
  /// first colon is split at '*' into two absolute names whose shapes blink in opposite cyan/red
  /// phases. E.g. "Collision: M1.X.body*M1.Z.tool" highlights "M1.X.body" and "M1.Z.tool". An index
  /// past the end is logged and kept, and OnGUI's range check then shows no panel.
  /// </summary>
  private void UpdateMsg(int index){
    if(mCurMsg!=index) {
      mCurMsg=index;
      if(mCurMsg>mMessages.Length-1) {
        LogMsg("mCurMsg >mMessages.Length-1"+mCurMsg.ToString()+"/"+(mMessages.Length-1).ToString(),"error");
        return;
      }
      RemoveBlinkFromAllObjects();

      if(index>-1 && mMessages[index].code==31) { //collision
        int colon_index = mMessages[index].text.IndexOf(':');
        string components=mMessages[index].text.Substring(colon_index+1).Trim();

        int star_index=components.IndexOf('*');
        if(star_index != -1) {
          string component1 = components.Substring(0,star_index);
          string component2 = components.Substring(star_index+1);
          LogMsg("crash:"+component1+"-"+component2,"");
          GameObject c1 = FindByAbsName(component1);
          GameObject c2 = FindByAbsName(component2);
          if(c1!=null) {
            LogMsg("trovato "+c1.name,"");
            Shape c1shape = (Shape)c1.GetComponent("Shape");
            c1shape.mBlinkColor1 = Color.cyan;
            c1shape.mBlinkColor2 = Color.red;
            c1shape.SetBlink(true);
          }
          if(c2!=null) {
            LogMsg(c2.name,"");
            Shape c2shape = (Shape)c2.GetComponent("Shape");
            c2shape.mBlinkColor2 = Color.cyan;
            c2shape.mBlinkColor1 = Color.red;
            c2shape.SetBlink(true);
          }
        }
      }
    }
  }

 private bool mbShowInfo=false;

  /// <summary>
  /// Clears the scene and state first; any failure to read raises the upgrade screen, whatever the
  /// reason.
  /// </summary>
  private void OpenProject(string path) {
      DeleteAllObjects();
      mPhase="loading";
      if(!ReadSimFile(path)) {
        mbUpgradeRequired=true;
        LogMsg("Not compatible file version","error");
      }
      mPhase = "ready";
      mResetCamera = true;
  }

  /// <summary>
  /// Draws one list row with the bare file name, directory and extension removed:
  /// "C:\sims\part1.evdf" shows "part1". In edit mode it draws a striped, non-clickable row shifted
  /// right by one button width to leave room for the check box, and returns true. Otherwise it is a
  /// full-width button and returns whether it was clicked. Fonts and alignment are restored.
  /// </summary>
  bool DrawFileItem(int iFile,bool bEdit){
        string entry = string.Empty;
      //draw file name
      if(iFile < mFileList.Length) {
        entry = mFileList[iFile];
        int lastbslash = entry.LastIndexOf("\\");
        if(lastbslash>=0) {
           entry = entry.Substring(lastbslash+1);
        }else{
          int lastslash = entry.LastIndexOf("/");
          if(lastslash>=0) {
             entry = entry.Substring(lastslash+1);
          }
        }
        int lastdot = entry.LastIndexOf(".");
        if(lastdot>=0) {
           entry = entry.Substring(0,lastdot);
        }
      }

      int oldsize=GUI.skin.button.fontSize;
      GUI.skin.button.fontSize = 30;
      int oldsizelabel=GUI.skin.label.fontSize;
      GUI.skin.label.fontSize = 30;
      TextAnchor old_alignment = GUI.skin.label.alignment;
      GUI.skin.label.alignment  = TextAnchor.MiddleCenter;

      bool r=true;

      if(bEdit){
	Color oldc  = GUI.backgroundColor;
      if (iFile % 2 != 0) {
        GUI.backgroundColor = new Color(1f,1f,1f,0.4f);
      } else {
        GUI.backgroundColor = new Color(1f,1f,1f,0.8f);
      }
      GUI.Box(new Rect(btnsize,iFile * btnsize,Screen.width-btnsize,btnsize),string.Empty);
      GUI.backgroundColor = oldc; 
      GUI.Label(new Rect(btnsize,iFile * btnsize,Screen.width-btnsize,btnsize),entry);
      }else{
        r = GUI.Button (new Rect(0,iFile * btnsize,Screen.width,btnsize),entry);
      }

      GUI.skin.button.fontSize= oldsize;
      GUI.skin.label.fontSize= oldsizelabel;
      GUI.skin.label.alignment= old_alignment;
      return r;
  }

  /// <summary>
  /// Scroll offset shared by the browse and edit lists.
  /// </summary>
  private Vector2         scrollPosition = new Vector2(0,0);

  /// <summary>
  /// Lists the project files in a scroll view btnsize pixels per row; a click opens that project
  /// and closes the browser. The scroll view is ended before the early return to keep GUI groups
  /// balanced. The edit button switches to the delete screen with every selection cleared.
  /// </summary>
  void BrowseFiles() {
     int num_files = mFileList.Length;
     DrawDarkbackground();

     scrollPosition = GUI.BeginScrollView(new Rect(0,0, Screen.width, Screen.height-btnsize-2), scrollPosition, new Rect(0,0,  Screen.width,btnsize * num_files));
     for(int iFile=0;iFile<num_files;iFile++) {
       if(DrawFileItem(iFile,false)) {
         mbBrowseFile = false;
         OpenProject(mFileList[iFile]);
         GUI.EndScrollView();
         return;
       }
     }
     GUI.EndScrollView();
     if (GUI.Button(new Rect(Screen.width/2-2*btnsize,Screen.height-btnsize,btnsize,btnsize),mBackIcon,string.Empty)) {
        mbBrowseFile = false;
        return;
     }
     if (GUI.Button(new Rect(Screen.width/2+btnsize,Screen.height-btnsize,btnsize,btnsize),mEditIcon,string.Empty)) {
        mbEditFile=true;
        for(int iFile=0;iFile<num_files;iFile++) {
          mSelectedFileList[iFile]=false;
        }
        return;
     }
}

private void DeleteSelectedFile(int iFile) {
  string path = mFileList[iFile];
  System.IO.File.Delete(path);
}

  /// <summary>
  /// Draws the rows with a check box over each one's left end; the bin button deletes every checked
  /// file, and re-listing the folder rebuilds both arrays with no selections.
  /// </summary>
  void EditFiles() {
     int num_files = mFileList.Length;

     DrawDarkbackground();

     scrollPosition = GUI.BeginScrollView(new Rect(0,0, Screen.width, Screen.height-btnsize-2), scrollPosition, new Rect(0,0,  Screen.width,btnsize * num_files));
     for(int iFile=0;iFile<num_files;iFile++) {

       DrawFileItem(iFile,true);
       if(mSelectedFileList[iFile]) {
	 if (GUI.Button(new Rect(0,iFile*btnsize,btnsize,btnsize),mCheckedIcon,string.Empty)) {
           mSelectedFileList[iFile]=false;
	 }
       }else{
	 if (GUI.Button(new Rect(0,iFile*btnsize,btnsize,btnsize),mUncheckedIcon,string.Empty)) {
           mSelectedFileList[iFile]=true;
	 }
       }
     }
     GUI.EndScrollView();
     if (GUI.Button(new Rect(Screen.width/2-2*btnsize,Screen.height-btnsize,btnsize,btnsize),mBackIcon,string.Empty)) {
        mbEditFile = false;
        return;
     }
     if (GUI.Button(new Rect(Screen.width/2+btnsize,Screen.height-btnsize,btnsize,btnsize),mBinIcon,string.Empty)) {
       for(int iFile=0;iFile<num_files;iFile++) {
         if(mSelectedFileList[iFile]) {
           DeleteSelectedFile(iFile);
         }
       }
       EnumFiles(mProjectDir);
     }
}

  /// <summary>
  /// Draws one screen per frame, in priority order: edit list, browser, settings, product info,
  /// upgrade notice, and, once loading is done, the main panel. The main panel holds the toolbar
  /// (playback and message buttons only when a machine exists), the timeline scrollbar and the
  /// overlays.
  /// </summary>
  void OnGUI() {
    if(!mbInitialized) return;
    if (mbEditFile) {
       EditFiles();
       return;
    }
    if (mbBrowseFile) {
       BrowseFiles();
       return;
    }
    if (mbSettings) {
       int left=btnsize/2;
       int top=btnsize/2;
       DrawDarkbackground();
       int oldsize=GUI.skin.label.fontSize;
       int cw= 20;
       GUI.skin.label.fontSize = cw;
       GUI.skin.horizontalScrollbarThumb.normal.background = mThumbIcon;
       GUI.skin.horizontalScrollbarThumb.hover.background = mThumbIcon;
       GUI.skin.horizontalScrollbarThumb.border = new RectOffset(0,0,0,0);
       GUI.skin.horizontalScrollbarThumb.fixedHeight = btnsize/2;
       GUI.skin.horizontalScrollbarThumb.fixedWidth = btnsize/2;
       GUI.skin.horizontalScrollbar.fixedHeight = btnsize/2;
       GUI.Label(new Rect(left,top,Screen.width-btnsize,cw+10),"Sensitiveness");
       top+=cw+10;
       GUI.Box(new Rect(left,top,btnsize,btnsize),mSensitivityIcon,string.Empty);
       // Each setting is a scrollbar with zero thumb size whose float value is truncated to int:
       // sensitivity 1 to 8, overlay level 0 to 4, speed 1 to 30.
       mSettings.mSensitivity = (int)GUI.HorizontalScrollbar(new Rect(left+btnsize,top+btnsize/4,Screen.width/4,btnsize/2), mSettings.mSensitivity, 0, 1, 8);
       top+=btnsize;

       GUI.Label(new Rect(left,top,Screen.width-btnsize,cw+10),"Verbosity");
       top+=cw+10;
       GUI.Box(new Rect(left,top,btnsize,btnsize),mOptionalInfoIcon,string.Empty);
       mSettings.mCurPosInfoLevel = (int)GUI.HorizontalScrollbar(new Rect(left+btnsize,top+btnsize/4,Screen.width/4,btnsize/2), mSettings.mCurPosInfoLevel, 0, 0, 4);
       top+=btnsize;

       GUI.Label(new Rect(left,top,Screen.width-btnsize,cw+10),"Simulation speed");
       top+=cw+10;
       GUI.Box(new Rect(left,top,btnsize,btnsize),mSpeedIcon,string.Empty);
       mSettings.mSimSpeed = (int)GUI.HorizontalScrollbar(new Rect(left+btnsize,top+btnsize/4,Screen.width/4,btnsize/2), mSettings.mSimSpeed, 0, 1, 30);
       top+=btnsize;
       GUI.Label(new Rect(left,top,Screen.width-btnsize,cw+10),"Loop mode");
       top+=cw+10;
       GUI.Box(new Rect(left,top,btnsize,btnsize),mLoopIcon,string.Empty);
       if (mSettings.mbLoop) {
               if (GUI.Button(new Rect(left+btnsize,top+btnsize/4,Screen.width/4,btnsize/2),mCheckedIcon,string.Empty)) {
                  mSettings.mbLoop=false;
               }
       } else {
               if (GUI.Button(new Rect(left+btnsize,top+btnsize/4,Screen.width/4,btnsize/2),mUncheckedIcon,string.Empty)) {
                  mSettings.mbLoop=true;
               }
      } 
       GUI.skin.label.fontSize= oldsize;
       if (GUI.Button(new Rect(Screen.width/2-btnsize/2,Screen.height-btnsize,btnsize,btnsize),mBackIcon,string.Empty)) {
        Debug.Log("mmmm");
        mbSettings = false;
         return;
       }
       return;
    } 
    if(mbShowProductInfo) {
       ShowProductInfo();  
       return;
    }
    if(mbUpgradeRequired) {
        ShowUpgradeRequired();
        return;
    }
    // Nothing else is drawn while a project is loading.
    if(mPhase!="ready") {
       return; 
    }

    int x=0;
    int y=0;
    int panel_height = btnsize;

    //draw a black background for the main panel
    Color old_c  = GUI.backgroundColor;
    GUI.backgroundColor = new Color(0, 0, 0, 0.4f);
    GUI.Box(new Rect(0,0,Screen.width,y+panel_height),string.Empty);
    GUI.backgroundColor = old_c;

    //draw Menu 
    if (GUI.Button(new Rect(0,0,btnsize,btnsize),mLogoIcon,string.Empty)) {
       UpdateMsg(-1);
       mbShowProductInfo = true;
    }
    x+=btnsize;

    if(mMachines.Count>0){
    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mRestartIcon,string.Empty)) {
        UpdateMsg(-1);
        // Restart sets sample 0 and unloads all tools; the scene is redrawn at the next UpdatePos.
        mPosIndex = 0;
        ResetSim();
    }
    x+=btnsize;
    // Pause and play toggle mPlay alike; while playing the screen is kept awake.
    if (mPlay) {
        if (GUI.Button(new Rect(x,y,btnsize,btnsize),mPauseIcon,string.Empty)) {
          UpdateMsg(-1);
          mPlay = !mPlay;
          if (mPlay) {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
          }else{
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
          }
        }
        x+=btnsize;
    } else {
        if (GUI.Button(new Rect(x,y,btnsize,btnsize),mPlayIcon,string.Empty)) {
          UpdateMsg(-1);
          mPlay = !mPlay;
          if (mPlay) {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
          } else {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
          }
        }
        x+=btnsize;
    }

    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mStepBackIcon,string.Empty)) {
      UpdateMsg(-1);
      PlayStepBack();
    }
    x+=btnsize;

    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mStepIcon,string.Empty)) {
      UpdateMsg(-1);
      PlayStep();
    }
    x+=btnsize;

    // Goes to the previous message and jumps to its sample: 3 becomes 2, 0 stays 0, and -1 stays
    // -1 with no jump.
    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mPrevMsgIcon,string.Empty)) {
      int curmsg = mCurMsg;
      if(curmsg>0) {
        curmsg--;
      }
      if(curmsg>=0 && curmsg < mMessages.Length){
	mPosIndex = mMessages[curmsg].simitem;
        UpdatePos();
      }
      UpdateMsg(curmsg);
    }
    x+=btnsize;

    // Goes to the next message: -1 becomes 0; from the last one it moves one past the end, which
    // shows nothing, and the following click wraps to 0. With three messages: -1, 0, 1, 2, 3
    // (none), 0.
    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mNextMsgIcon,string.Empty)) {
      int curmsg = mCurMsg;
      if(mMessages!=null) {
        if(curmsg < mMessages.Length){
          curmsg++;
        }else{
          curmsg = 0;
        }
        if(curmsg>=0 && curmsg < mMessages.Length) {
	        mPosIndex = mMessages[curmsg].simitem;
          UpdatePos();
        }
        UpdateMsg(curmsg);
	    }
    }
    x+=btnsize;
    }

    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mSettingsIcon,string.Empty)) {
       mbSettings = true; 
    }
    x+=btnsize;

    if (GUI.Button(new Rect(x,y,btnsize,btnsize),mBrowseProjIcon,string.Empty)) {
      // The native browse call returns a string pointer; an empty path falls back to the in-app
      // list of project files.
      string path = Marshal.PtrToStringAuto(BrowseFile());
      if(path.Length>0) {
           OpenProject(path);
      }else{
        EnumFiles(mProjectDir);
        mbBrowseFile = true;
      }
    }
    x+=btnsize;

    if (mSimTime != null) {
      float gui_slider_thick = 0;

      float x1 = 0+gui_slider_thick;
      float x2 = Screen.width-gui_slider_thick;
      float y1 = y + panel_height + 10;
      Texture2D oldtexture = GUI.skin.box.normal.background;
      GUI.skin.box.normal.background = nonTransparentTexture;
      int oldpos = mPosIndex;
      int horpad=20;
      GUI.skin.horizontalScrollbarThumb.normal.background = mThumbIcon;
      GUI.skin.horizontalScrollbarThumb.hover.background = mThumbIcon;
      GUI.skin.horizontalScrollbarThumb.border = new RectOffset(0,0,0,0);
      GUI.skin.horizontalScrollbarThumb.fixedHeight = panel_height/2;
      GUI.skin.horizontalScrollbarThumb.fixedWidth = panel_height/2;
      GUI.skin.horizontalScrollbar.fixedHeight = panel_height/2;
      // The scrollbar spans 0 to the sample count and is truncated to int; its far end equals the
      // count, which UpdatePos ignores.
      mPosIndex =
	(int)GUI.HorizontalScrollbar(new Rect(x1+horpad, y1, x2-2*horpad, panel_height/2), mPosIndex, 1, 0, mSimTime.Length);
      if(mPosIndex!=oldpos) {
        UpdatePos();
      }

      y1 += panel_height/2;

      float lowy = y1;
      if (mSettings.mCurPosInfoLevel > 0) {
        y1+=DrawOverlay(y1);
      }
      if(mMessages != null) {
        if(mCurMsg >= 0 && mCurMsg < mMessages.Length) {
          // The message panel fills the right half from just below the timeline.
          DrawMsg(mCurMsg,Screen.width/2,lowy);
        }
      }
      GUI.skin.box.normal.background = oldtexture;
    }
  }

  void SetProgress(float f) {
	mProgress = f;
  }

  /// <summary>
  /// Stops playback, closes every modal screen, drops all simulation data and destroys every object
  /// that carries a Shape, KineNode or SubShape, so the next load starts from an empty scene.
  /// </summary>
  void DeleteAllObjects() {
        mPlay=false;
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
	mbShowProductInfo = false;
	mbSettings = false;
	mbBrowseFile = false;
	mbEditFile=false;
	mbUpgradeRequired=false;

        mLoadToolCounter=0;
        mToolNodes = null;
        mConfigs = null;
        mDepConfigs = null;
        mControllerCount=0;
        mCfg = null;
        mFileBytes = null;

        mAxesNodes = null;
        mSimTime = null;
        mPosIndex = -1;
        mShapesCount=0;

        mToolLib = null;
        mFileIndex=null;
        mLineIndex=null;


        mCurMsg = -1;
        mMessages = null;
        mMachines.Clear();

        object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
        int counter = 0;
        int counter1 = 0;
        foreach(GameObject obj in allobjects) {
          counter1++;
          Shape  shape = (Shape)obj.GetComponent("Shape");
          KineNode   kine = (KineNode)obj.GetComponent("KineNode");
          SubShape   subshape = (SubShape)obj.GetComponent("SubShape");
          if(shape!=null) {
            DestroyImmediate(obj);
            counter+=1; 
          }else if(kine!=null) {
            DestroyImmediate(obj);
            counter+=1; 
          } else if(subshape!=null) {
            DestroyImmediate(obj);
            counter+=1; 
          }
        }
        Debug.Log("destroyed "+counter.ToString()+" objects /"+counter1.ToString());
  }

  void OnDrawGizmos() {
  }


  /// <summary>
  /// Rebuilds every node's child list from each node's mParentNode in two passes: all lists are
  /// cleared first, then each node is added to its parent, so no stale or duplicate entries remain
  /// after reparenting.
  /// </summary>
  private void UpdateNodeChildren(){
    object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
    foreach(GameObject obj in allobjects) {
       KineNode   kinenode = (KineNode)obj.GetComponent("KineNode");
       if(kinenode!=null) {
         kinenode.mChildren.Clear();
       }
    }
    foreach(GameObject obj in allobjects) {
       KineNode   kinenode = (KineNode)obj.GetComponent("KineNode");
       if(kinenode!=null) {
         if (kinenode.mParentNode != null) {
           kinenode.mParentNode.mChildren.Add(kinenode);
         }
       }
    }

  }

  /// <summary>
  /// Machine roots are solved first, then every Shape, so shapes are placed from node transforms
  /// already updated this frame.
  /// </summary>
  private void Fkine(){
    foreach (KineNode node in mMachines) {
      node.Fkine();
    }

    //needed to know where to put shapes! it is possible to optimize it by keeping the list of all shapes
    object[] allobjects = GameObject.FindObjectsOfType(typeof(GameObject));
    foreach(GameObject obj in allobjects) {
       Shape   shape = (Shape)obj.GetComponent("Shape");
       if(shape!=null) {
         shape.Fkine();
       }
    }
  }
}
