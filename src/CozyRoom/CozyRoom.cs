/*
 * Keeps a named message handler registered while networking runs and, on the server, schedules
 * state sends after room movement stops or the player count changes. Two stored timestamps act as
 * a short queue of pending sends, checked each tick.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using HarmonyLib;
using BepInEx.Bootstrap;
using TMPro;
using static UnityEngine.Object;

namespace CozyRoom
{
    public enum ItemCategory
    {
        Furniture,
        Storage,
        Wallpaper,
        Flooring,
        MusicRecord,
        Decoration,
    }
}

internal sealed partial class CozyRoomRuntime
{
    internal partial struct CzState
    {
        static public void CzRisTick()
        {
            try
            {
                var net = NetworkManager.Singleton;
                if (net && net.IsListening)
                {
                    var cmm = net.CustomMessagingManager;
                    if (cmm != null)
                    {
                        var m = cmm;
                        // Registration repeats only when the manager instance changes, and
                        // unregistering first leaves one handler under the name.
                        if ((object)m != czRisMsgs)
                        {
                            czRisMsgs = m;
                            m.UnregisterNamedMessageHandler("CozyRoom.RoomItems.01");
                            m.RegisterNamedMessageHandler("CozyRoom.RoomItems.01", CzRisOnState);
                        }
                        if (net.IsServer)
                        {
                            if (CzRoomMoving()) czRisWas = true;
                            else
                            {
                                // When movement ends, two sends are queued: stopping at 10s gives
                                // 10.5s and 13s.
                                if (czRisWas) { czRisWas = false; czRisAt1 = Time.unscaledTime + 0.5f; czRisAt2 = Time.unscaledTime + 3f; }
                                if (StartOfRound.Instance)
                                {
                                    var c = StartOfRound.Instance.connectedPlayersAmount;
                                    // A count change resets only the first send to two seconds
                                    // ahead, keeping any queued second send.
                                    if (c != czRisCnt) { czRisCnt = c; czRisAt1 = Time.unscaledTime + 2f; }
                                }
                                // Once due, the second time moves up and zero marks an empty slot.
                                if (czRisAt1 > 0 && Time.unscaledTime >= czRisAt1) { czRisAt1 = czRisAt2; czRisAt2 = 0; CzRisSend(net); }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
