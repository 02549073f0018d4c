/*
 * On clients, hides room furniture that the host's latest snapshot does not report as active. For
 * each peer, the host's Send builds a snapshot of its spawned network furniture and of the room's
 * movable scene furniture. It sends the snapshot as a Begin message, one entry per item and an End
 * message, all sharing one sequence number. Receive stages the entries and commits them only when
 * the End count matches. Tick then runs Reconcile once per committed snapshot, which masks or
 * restores renderers, colliders and lights through Observe. All state is static and is cleared
 * whenever the NetworkManager, the StartOfRound instance or the listening status changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CozyRoom
{
    /// <summary>
    /// Registry of live furniture instances, kept current by Awake and OnDestroy, so Reconcile can
    /// enumerate Instances instead of searching the scene.
    /// </summary>
    internal sealed class CozyFurniturePresence:MonoBehaviour
    {
        internal static readonly HashSet<CozyFurniturePresence> Instances=new HashSet<CozyFurniturePresence>();
        internal NetworkObject Network;
        void Awake(){Network=GetComponent<NetworkObject>();Instances.Add(this);if(name.Contains("(Clone)"))gameObject.hideFlags=HideFlags.None;}
        void OnDestroy(){Instances.Remove(this);}
    }

    // The host sends furniture state snapshots to each guest; guests hide
    // renderers, colliders and lights of furniture the host does not report.
    internal static class CozyGuestFurniture
    {
        /// <summary>
        /// Message kinds passed to CozyMultiplayer.SendState and matched in Receive.
        /// </summary>
        const int Begin=21,Native=22,Scene=23,End=24;
        /// <summary>
        /// Per-peer time of the last snapshot, used to throttle Send to one snapshot per peer every
        /// 3 seconds.
        /// </summary>
        static readonly Dictionary<ulong,float> sent=new Dictionary<ulong,float>();
        /// <summary>
        /// Last committed snapshot. native maps network object ids to their active state; scene
        /// maps stable transform keys to theirs.
        /// </summary>
        static readonly Dictionary<ulong,bool> native=new Dictionary<ulong,bool>();
        static readonly Dictionary<ulong,bool> scene=new Dictionary<ulong,bool>();
        static StartOfRound round;static NetworkManager network;static bool listening;
        /// <summary>
        /// sequence counts snapshots sent by this host across all peers. receiveSequence, expected
        /// and received track the snapshot being collected. pending marks a committed snapshot that
        /// has not yet been reconciled.
        /// </summary>
        static int sequence,receiveSequence,expected,received;static bool collecting,pending;
        static readonly Dictionary<ulong,bool> stagingNative=new Dictionary<ulong,bool>(),stagingScene=new Dictionary<ulong,bool>();
        static bool NativeInstance(CozyFurniturePresence instance)
        {
            // Only instances in a valid scene with one of the two name prefixes count; the test
            // prefix also needs "(Clone)" in the name.
            if(instance==null||!instance.gameObject.scene.IsValid())return false;
            string name=instance.name;
            return name.StartsWith("CozyNative_cozy_",StringComparison.Ordinal)||
                (name.StartsWith("CozyNativeTest_v1_cozy_",StringComparison.Ordinal)&&
                 name.Contains("(Clone)"));
        }

        static bool SceneFurniture(MovableCozyObject mover,GameObject root)
        {
            // Accepts only strict descendants of root. A NetworkObject or AutoParentToShip on the
            // mover or on any ancestor below root excludes it. By the word list, a mover named
            // "Wall_Shelf" is excluded because its lowercased name contains "wall".
            if(mover==null||root==null||mover.gameObject==root||
               !mover.transform.IsChildOf(root.transform))return false;
            for(Transform t=mover.transform;t!=null&&t!=root.transform;t=t.parent)
                if(t.GetComponent<NetworkObject>()!=null||t.GetComponent<AutoParentToShip>()!=null)
                    return false;
            string n=mover.name.ToLowerInvariant();
            string[] excluded={"door","portal","entrance","laptop","shopping","computer_purchased",
                               "cozycomputer","teleport","foyer","trigger","wall","floor","stair"};
            foreach(string word in excluded)if(n.Contains(word))return false;
            return true;
        }

        internal static void Tick()
        {
            NetworkManager net=NetworkManager.Singleton;
            bool live=net!=null&&net.IsListening;
            // A change of network manager, round object or listening state discards all snapshots
            // and timers, so nothing from the previous session carries over.
            if(!ReferenceEquals(network,net)||!ReferenceEquals(round,StartOfRound.Instance)||listening!=live)
            {
                network=net;round=StartOfRound.Instance;listening=live;
                sent.Clear();missing.Clear();native.Clear();scene.Clear();
                stagingNative.Clear();stagingScene.Clear();
                collecting=false;pending=false;
            }
            // Only a listening client with a committed, unreconciled snapshot and an active room
            // reconciles, so the host never hides its own furniture. pending is cleared first so
            // each snapshot is reconciled once.
            if(!live||net.IsServer||!pending||CozyRoomPlugin.ActiveRoomInstance==null)
                return;
            pending=false;Reconcile(net);
        }

        internal static void Send(NetworkManager net,ulong peer)
        {
            if(net==null||!net.IsServer||net.SpawnManager==null)return;
            GameObject room=CozyRoomPlugin.ActiveRoomInstance;if(room==null)return;
            // A repeat call for the same peer within 3 seconds of unscaled time is ignored.
            float when;if(sent.TryGetValue(peer,out when)&&Time.unscaledTime-when<3f)
                return;
            sent[peer]=Time.unscaledTime;
            var runtime=new Dictionary<ulong,NetworkObject>();
            foreach(KeyValuePair<ulong,NetworkObject> pair in net.SpawnManager.SpawnedObjects)
                if(pair.Value!=null&&pair.Value.IsSpawned&&NativeInstance(
                       pair.Value.GetComponent<CozyFurniturePresence>()))
                    runtime.Add(pair.Key,pair.Value);
            var furniture=new Dictionary<ulong,bool>();
            foreach(MovableCozyObject mover in room.GetComponentsInChildren<MovableCozyObject>(true))
                if(SceneFurniture(mover,room))
                    furniture[CozyMultiplayer.StableKey(mover.transform)]=mover.gameObject.activeInHierarchy;
            // count covers both lists and is sent in both Begin and End, and Receive checks it
            // against both.
            int current=++sequence;int count=runtime.Count+furniture.Count;
            CozyMultiplayer.SendState(net,peer,Begin,0UL,count,current,Vector3.zero);
            foreach(KeyValuePair<ulong,NetworkObject> pair in runtime)
            {
                CozyMultiplayer.SendState(net,peer,Native,pair.Key,
                    pair.Value.gameObject.activeInHierarchy?1:0,current,Vector3.zero);
                // Each native entry is followed by a pose message for that object.
                CozyMultiplayer.SendFurniturePoseTo(pair.Value,peer);
            }
            foreach(KeyValuePair<ulong,bool> pair in furniture)
                CozyMultiplayer.SendState(net,peer,Scene,pair.Key,pair.Value?1:0,current,Vector3.zero);
            CozyMultiplayer.SendState(net,peer,End,0UL,count,current,Vector3.zero);
        }

        internal static void Receive(int kind,ulong key,int value,int seq)
        {
            if(kind==Begin)
            {
                // A Begin with a count outside 0–10000 leaves collecting false, so every later
                // message of that snapshot is dropped.
                collecting=value>=0&&value<=10000;expected=value;received=0;receiveSequence=seq;
                stagingNative.Clear();stagingScene.Clear();return;
            }
            // Messages carrying a different sequence, such as late parts of an older snapshot, are
            // ignored.
            if(!collecting||seq!=receiveSequence)return;
            if(kind==Native)
            {
                // A duplicate key overwrites the staged value without being counted again.
                if(!stagingNative.ContainsKey(key))received++;
                stagingNative[key]=value!=0;return;
            }
            if(kind==Scene)
            {
                if(!stagingScene.ContainsKey(key))received++;
                stagingScene[key]=value!=0;return;
            }
            if(kind==End)
            {
                collecting=false;
                // Example: a Begin with 3 followed by two Native entries and one Scene entry
                // commits. If one entry was lost, received is 2 and the whole snapshot is
                // discarded, leaving the previously committed maps in place.
                if(value!=expected||received!=expected)return;
                native.Clear();foreach(KeyValuePair<ulong,bool> p in stagingNative)native.Add(p.Key,p.Value);
                scene.Clear();foreach(KeyValuePair<ulong,bool> p in stagingScene)scene.Add(p.Key,p.Value);
                pending=true;
            }
        }

        /// <summary>
        /// Counts how many snapshots an object has been absent from and records when it was first
        /// absent.
        /// </summary>
        sealed class Missing{internal int snapshots;internal float first;}
        sealed class Mask
        {
            internal Renderer[] renderers;internal bool[] forced;
            internal Collider[] colliders;internal bool[] collisions;
            internal Light[] lights;internal bool[] lit;
            /// <summary>
            /// Records each renderer's forceRenderingOff, each collider's enabled flag and each
            /// light's enabled flag, then hides at once. Components added to the object later are
            /// not covered.
            /// </summary>
            internal Mask(GameObject obj)
            {
                renderers=obj.GetComponentsInChildren<Renderer>(true);forced=new bool[renderers.Length];
                colliders=obj.GetComponentsInChildren<Collider>(true);collisions=new bool[colliders.Length];
                lights=obj.GetComponentsInChildren<Light>(true);lit=new bool[lights.Length];
                for(int i=0;i<renderers.Length;i++)forced[i]=renderers[i].forceRenderingOff;
                for(int i=0;i<colliders.Length;i++)collisions[i]=colliders[i].enabled;
                for(int i=0;i<lights.Length;i++)lit[i]=lights[i].enabled;
                Apply(false);
            }
            /// <summary>
            /// With restore true, puts back the recorded values; with false, forces rendering off
            /// and disables colliders and lights. Destroyed components are skipped.
            /// </summary>
            internal void Apply(bool restore)
            {
                for(int i=0;i<renderers.Length;i++)if(renderers[i]!=null)
                    renderers[i].forceRenderingOff=restore?forced[i]:true;
                for(int i=0;i<colliders.Length;i++)if(colliders[i]!=null)
                    colliders[i].enabled=restore?collisions[i]:false;
                for(int i=0;i<lights.Length;i++)if(lights[i]!=null)
                    lights[i].enabled=restore?lit[i]:false;
            }
        }
        static readonly Dictionary<GameObject,Missing> missing=new Dictionary<GameObject,Missing>();
        static readonly Dictionary<GameObject,Mask> masks=new Dictionary<GameObject,Mask>();
        static readonly List<GameObject> expired=new List<GameObject>();
        /// <summary>
        /// A valid observation clears the absence record and restores and drops any mask.
        /// </summary>
        static void Observe(GameObject obj,bool valid,bool explicitlyHidden=false)
        {
            if(valid)
            {
                missing.Remove(obj);
                Mask restored;if(masks.TryGetValue(obj,out restored)){restored.Apply(true);masks.Remove(obj);}
                return;
            }
            Missing state;if(!missing.TryGetValue(obj,out state)){state=new Missing{first=Time.unscaledTime};missing.Add(obj,state);}
            state.snapshots++;
            // Example for an object the host does not list: absent at t=10 (1 snapshot, wait), at
            // t=11 (2 snapshots but only 1 s, wait), at t=13.5 (3 snapshots and 3.5 s), then
            // hidden. explicitlyHidden hides on the first snapshot.
            if(!explicitlyHidden&&(state.snapshots<2||Time.unscaledTime-state.first<3f))return;
            // A mask is created once per object, so it keeps the state from before the first hide;
            // later hides only reapply it.
            Mask mask;if(!masks.TryGetValue(obj,out mask))
            {
                mask=new Mask(obj);masks.Add(obj,mask);
                CozyRoomPlugin.Log?.LogInfo("[Guest140] Hidden furniture absent from host snapshot: "+obj.name);
            }
            else mask.Apply(false);
        }

        static void Reconcile(NetworkManager net)
        {
            foreach(CozyFurniturePresence instance in CozyFurniturePresence.Instances)
            {
                if(!NativeInstance(instance))continue;
                NetworkObject network=instance.Network;
                NetworkObject spawned;
                // An instance counts as active only if it is spawned and the spawn manager maps
                // its id back to this same object.
                bool active=network!=null&&network.IsSpawned&&net.SpawnManager!=null&&
                    net.SpawnManager.SpawnedObjects.TryGetValue(network.NetworkObjectId,out spawned)&&spawned==network;
                // has means the host listed the object. has without valid means the host listed it
                // as inactive, which hides it at once; an unlisted object is hidden only after the
                // delay in Observe.
                bool has=active&&native.TryGetValue(network.NetworkObjectId,out bool explicitNative);
                bool valid=active&&native.TryGetValue(network.NetworkObjectId,out explicitNative)&&explicitNative;
                Observe(instance.gameObject,valid,has&&!valid);
            }
            GameObject room=CozyRoomPlugin.ActiveRoomInstance;
            foreach(MovableCozyObject mover in room.GetComponentsInChildren<MovableCozyObject>(true))
                if(SceneFurniture(mover,room))
                {
                    bool has=scene.TryGetValue(CozyMultiplayer.StableKey(mover.transform),out bool active);
                    Observe(mover.gameObject,has&&active,has&&!active);
                }
            // Entries whose GameObject has been destroyed compare equal to null. They are removed
            // through a separate list because a dictionary cannot change while it is being
            // enumerated.
            expired.Clear();foreach(KeyValuePair<GameObject,Mask> p in masks)if(p.Key==null)expired.Add(p.Key);
            foreach(GameObject obj in expired)masks.Remove(obj);
            expired.Clear();foreach(KeyValuePair<GameObject,Missing> p in missing)if(p.Key==null)expired.Add(p.Key);
            foreach(GameObject obj in expired)missing.Remove(obj);
        }
    }
}
