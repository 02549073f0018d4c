using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;

namespace CozyRoom
{



    public class CozyFrenchDoor : MonoBehaviour
    {
        /// <summary>
        /// Each hinge turns about its local Y axis. Either hinge may be null; that leaf is then
        /// skipped and its start rotation is treated as identity.
        /// </summary>
        public Transform hingeLeft;
        public Transform hingeRight;
        /// <summary>
        /// These colliders are disabled as soon as opening begins and re-enabled only after closing
        /// has fully finished. The doorway is therefore passable for a whole opening swing and
        /// blocked again only at the end of a closing one.
        /// </summary>
        public List<Collider> doorColliders = new List<Collider>();
        public bool isOpen = false;
        public string doorName = "주방 문";
        /// <summary>
        /// Degrees each leaf turns when open. The left hinge goes to -swingAngle and the right to
        /// +swingAngle, so the leaves turn in opposite directions.
        /// </summary>
        public float swingAngle = 95f;
        /// <summary>
        /// Duration of one swing. At 60 frames per second each frame adds about 0.0167/0.55 ≈ 0.03
        /// to the progress, so a swing takes roughly 33 frames.
        /// </summary>
        public float animSeconds = 0.55f;

        /// <summary>
        /// Stops coroutines from overlapping. It stays set for the whole animation and is exposed
        /// to the network layer through IsMovingNetwork.
        /// </summary>
        bool moving = false;
        AudioSource audioSource;
        AudioClip openClip;
        AudioClip closeClip;
        InteractTrigger trigger;

        internal bool IsMovingNetwork => moving;
        void Awake()
        {
            // Reuses an existing AudioSource or adds one, then makes it fully 3D with distance
            // attenuation between 1.2 and 18 units.
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;
            audioSource.maxDistance = 18f;
            audioSource.minDistance = 1.2f;
            audioSource.volume = 0.95f;
            // If a clip is null, ToggleDoors skips playback for that direction instead of playing
            // nothing.
            openClip = RuntimeAudio.LoadWavFromModFolder(System.IO.Path.Combine("Sounds", "door_open.wav"));
            closeClip = RuntimeAudio.LoadWavFromModFolder(System.IO.Path.Combine("Sounds", "door_close.wav"));
        }

        public void RegisterTrigger(InteractTrigger t)
        {
            trigger = t;
            if (trigger != null)
            {
                trigger.hoverTip = "[E] 주방 문 열기";
                trigger.interactable = true;
                trigger.holdInteraction = false;
                trigger.oneHandedItemAllowed = true;
                trigger.twoHandedItemAllowed = true;
                if (trigger.onInteract == null) trigger.onInteract = new InteractEvent();
                // Runtime listeners are cleared first so that registering again does not stack
                // several door handlers on one trigger.
                trigger.onInteract.RemoveAllListeners();
                trigger.onInteract.AddListener(OnInteractDoor);
            }
        }

        /// <summary>
        /// Does not move the door locally; the player's press is handed to
        /// CozyMultiplayer.RequestFrenchDoor.
        /// </summary>
        public void OnInteractDoor(PlayerControllerB player)
        {
            CozyMultiplayer.RequestFrenchDoor(this, player);
        }

        /// <summary>
        /// Flips whatever the current state is. A call that arrives during a swing is dropped, not
        /// queued.
        /// </summary>
        internal void ToggleFromHost()
        {
            if (!moving) StartCoroutine(ToggleDoors());
        }

        /// <summary>
        /// Animates only when the door is idle and differs from the requested state, so a repeated
        /// state does nothing. A state that arrives mid-swing is ignored and not applied
        /// afterwards.
        /// </summary>
        public void ApplyNetworkDoorState(bool open)
        {
            if (moving || isOpen == open) return;
            StartCoroutine(ToggleDoors());
        }

        IEnumerator ToggleDoors()
        {
            moving = true;
            bool targetOpen = !isOpen;

            audioSource.clip = targetOpen ? openClip : closeClip;
            if (audioSource.clip != null) audioSource.Play();

            if (targetOpen)
            {
                // Colliders go off before the swing so that players are not blocked by leaves
                // already moving aside.
                foreach (var coll in doorColliders) { if (coll != null) coll.enabled = false; }
            }

            // Starting from the current rotations lets the swing end exactly at the target even if
            // a leaf was not at rest.
            Quaternion startL = hingeLeft != null ? hingeLeft.localRotation : Quaternion.identity;
            Quaternion endL = targetOpen ? Quaternion.Euler(0f, -swingAngle, 0f) : Quaternion.identity;
            Quaternion startR = hingeRight != null ? hingeRight.localRotation : Quaternion.identity;
            Quaternion endR = targetOpen ? Quaternion.Euler(0f, swingAngle, 0f) : Quaternion.identity;

            float t = 0f;
            while (t < 1f)
            {
                // Progress can pass 1 on the last frame. Clamp01 caps it, and SmoothStep eases
                // both the start and the end of the motion.
                t += Time.deltaTime / animSeconds;
                float eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));
                if (hingeLeft != null) hingeLeft.localRotation = Quaternion.Slerp(startL, endL, eased);
                if (hingeRight != null) hingeRight.localRotation = Quaternion.Slerp(startR, endR, eased);
                yield return null;
            }
            // Snapping to the end rotations removes any leftover from the last interpolated frame.
            if (hingeLeft != null) hingeLeft.localRotation = endL;
            if (hingeRight != null) hingeRight.localRotation = endR;

            // The new state is committed only when the swing completes.
            isOpen = targetOpen;
            if (!isOpen)
            {
                foreach (var coll in doorColliders) { if (coll != null) coll.enabled = true; }
            }

            moving = false;
            if (trigger != null)
            {
                // The hover text always offers the opposite of the new state.
                trigger.hoverTip = isOpen ? "[E] 주방 문 닫기" : "[E] 주방 문 열기";
            }
        }
    }


    public static class CozyFurnitureFallback
    {
        public static GameObject Create(ShopItem item)
        {
            var root=new GameObject("Furniture_Placeholder_"+item.id);
            // Tint is chosen by substring of the id: pink if it contains "bed", otherwise green if
            // it contains "plant", otherwise tan. "bed" wins when both appear.
            Color c=item.id.Contains("bed")?new Color(0.92f,0.79f,0.82f):item.id.Contains("plant")?new Color(0.35f,0.62f,0.43f):new Color(0.78f,0.68f,0.55f);
            // The body spans y 0.15 to 0.85. The top slab, centred at 0.87 with a height of 0.09,
            // covers 0.825 to 0.915 and overlaps the body slightly.
            Part(root.transform,"Body",new Vector3(0,0.50f,0),new Vector3(1.4f,0.7f,0.75f),c);
            Part(root.transform,"Top",new Vector3(0,0.87f,0),new Vector3(1.55f,0.09f,0.85f),new Color(0.9f,0.86f,0.79f));
            // i%2 picks the x side and i<2 picks the z side. This gives legs at (-0.55,-0.25),
            // (0.55,-0.25), (-0.55,0.25) and (0.55,0.25), each running from y 0 to 0.4.
            for(int i=0;i<4;i++)Part(root.transform,"Leg",new Vector3(i%2==0?-0.55f:0.55f,0.2f,i<2?-0.25f:0.25f),new Vector3(0.09f,0.4f,0.09f),new Color(0.42f,0.3f,0.24f));
            CozyRoomPlugin.Log?.LogWarning("[CozyShop] Original 3D prefab missing for "+item.id+"; using visible placeholder.");
            return root;
        }
        /// <summary>
        /// CreatePrimitive also attaches a BoxCollider, so every part is solid. SetParent with
        /// false keeps the given values as local ones.
        /// </summary>
        static void Part(Transform parent,string name,Vector3 pos,Vector3 scale,Color color)
        {
            var cube=GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name=name;cube.transform.SetParent(parent,false);cube.transform.localPosition=pos;cube.transform.localScale=scale;
            cube.GetComponent<Renderer>().material=CozyRoomManager.CreateHDRPMaterial(color);
        }
    }

    // Loads the distributed original desk mesh and texture.
    internal static class CozyGLBDeskModels
    {
        /// <summary>
        /// Desk assets are looked up beside the plugin assembly, under Assets/Desks.
        /// </summary>
        static readonly string DeskAssets=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(CozyGLBDeskModels).Assembly.Location),"Assets","Desks");
        /// <summary>
        /// Filled after the first successful load and shared by all spawned desks. woodPartNames
        /// runs parallel to woodMeshes by index.
        /// </summary>
        static Mesh[] woodMeshes;
        static string[] woodPartNames;
        static Material woodMaterial;

        /// <summary>
        /// Reads an Int32 length prefix followed by that many UTF-8 bytes. A length outside 1–255
        /// or a short read throws, and EnsureWoodDesk turns that into a failed load.
        /// </summary>
        static string ReadString(System.IO.BinaryReader br)
        {
            int length=br.ReadInt32();
            if(length<1||length>255)throw new System.IO.InvalidDataException("Invalid Wood Desk part name length");
            byte[] bytes=br.ReadBytes(length);
            if(bytes.Length!=length)throw new System.IO.EndOfStreamException();
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns true at once when the cache is already filled. On any exception it logs and
        /// returns false without filling the cache, so a later call retries from the files.
        /// </summary>
        static bool EnsureWoodDesk()
        {
            if(woodMeshes!=null&&woodMeshes.Length>0&&woodMaterial!=null)return true;
            try
            {
                var meshes=new System.Collections.Generic.List<Mesh>();
                var names=new System.Collections.Generic.List<string>();
                using(var stream=System.IO.File.OpenRead(System.IO.Path.Combine(DeskAssets,"CozyWoodDesk.cwm1")))
                using(var br=new System.IO.BinaryReader(stream))
                {
                    // Layout: a fixed 4-byte tag, an Int32 version that must be 1, and an Int32
                    // part count of 1–256. Each part then holds a name, an unused second string,
                    // its vertex data and its indices.
                    byte[] magic=br.ReadBytes(4);
                    if(magic.Length!=4||magic[0]!=67||magic[1]!=87||magic[2]!=78||magic[3]!=49)
                        throw new System.IO.InvalidDataException("Invalid Wood Desk GLB mesh header");
                    int version=br.ReadInt32();
                    int count=br.ReadInt32();
                    if(version!=1||count<1||count>256)throw new System.IO.InvalidDataException("Invalid Wood Desk part count");
                    for(int m=0;m<count;m++)
                    {
                        string part=ReadString(br);
                        ReadString(br); // original material name retained in the asset, unused here
                        int vcount=br.ReadInt32();
                        if(vcount<3||vcount>200000)throw new System.IO.InvalidDataException("Invalid vertex count");
                        var vertices=new Vector3[vcount];
                        var uvs=new Vector2[vcount];
                        // Vertices are interleaved, each with three position floats followed by
                        // two UV floats, read little-endian by BinaryReader.
                        for(int i=0;i<vcount;i++)
                        {
                            vertices[i]=new Vector3(br.ReadSingle(),br.ReadSingle(),br.ReadSingle());
                            uvs[i]=new Vector2(br.ReadSingle(),br.ReadSingle());
                        }
                        int icount=br.ReadInt32();
                        // The index count must be a whole number of triangles: 36 passes but 35
                        // fails. Every index must also lie within this part's own vertices.
                        if(icount<3||icount>1000000||icount%3!=0)throw new System.IO.InvalidDataException("Invalid triangle count");
                        var indices=new int[icount];
                        for(int i=0;i<icount;i++)
                        {
                            indices[i]=br.ReadInt32();
                            if(indices[i]<0||indices[i]>=vcount)throw new System.IO.InvalidDataException("Invalid Wood Desk triangle index");
                        }
                        var mesh=new Mesh();
                        mesh.name=part+"_WoodDeskGLB";
                        // 32-bit indices are required because a part may hold up to 200000
                        // vertices, more than the 65535 a 16-bit index can address.
                        mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.vertices=vertices;
                        mesh.uv=uvs;
                        mesh.triangles=indices;
                        // The file stores no normals, so they are computed from the triangles.
                        mesh.RecalculateNormals();
                        mesh.RecalculateBounds();
                        meshes.Add(mesh);
                        names.Add(part);
                    }
                }
                byte[] bytes=System.IO.File.ReadAllBytes(System.IO.Path.Combine(DeskAssets,"Wood.png"));
                // The 2x2 size is only a starting value; LoadImage resizes the texture to the
                // PNG's dimensions.
                var tex=new Texture2D(2,2,TextureFormat.RGBA32,false);
                if(!ImageConversion.LoadImage(tex,bytes))throw new System.IO.InvalidDataException("Failed to read original wood texture");
                tex.name="WoodDesk_GLBTex_Wood";
                tex.wrapMode=TextureWrapMode.Repeat;
                tex.filterMode=FilterMode.Bilinear;
                woodMaterial=CozyRoomManager.CreateHDRPMaterial(Color.white,tex);
                woodMeshes=meshes.ToArray();woodPartNames=names.ToArray();
                CozyRoomPlugin.Log?.LogInfo("[WoodDesk] Loaded original GLB: "+woodMeshes.Length+" textured meshes.");
                return true;
            }catch(System.Exception e){CozyRoomPlugin.Log?.LogError("[WoodDesk] Cannot load original model: "+e);return false;}
        }

        /// <summary>
        /// Returns null when parent is null or loading fails. Otherwise it builds one child per
        /// part using the cached mesh and material, so changing a shared mesh or material affects
        /// every desk.
        /// </summary>
        public static GameObject SpawnWoodDesk(Transform parent)
        {
            if(parent==null||!EnsureWoodDesk())return null;
            var root=new GameObject("Wood Desk [original computer_desk.glb]");
            root.transform.SetParent(parent,false);root.transform.localPosition=Vector3.zero;root.transform.localRotation=Quaternion.identity;
            for(int i=0;i<woodMeshes.Length;i++)
            {
                var part=new GameObject(woodPartNames[i]);
                part.transform.SetParent(root.transform,false);
                part.AddComponent<MeshFilter>().sharedMesh=woodMeshes[i];
                part.AddComponent<MeshRenderer>().sharedMaterial=woodMaterial;
            }
            CozyDrawerSetup.AttachWood(root);
            var wc=root.AddComponent<BoxCollider>();
            // The collider spans y 0 to 1.38 above the root: a centre of 0.69 plus or minus half
            // of 1.38.
            wc.center=new Vector3(0,0.690f,0);
            wc.size=new Vector3(2.550f,1.380f,1.38125f);
            return root;
        }
    }
}
