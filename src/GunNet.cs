/*
 * Mirrors gun effects across networked players through four routed RPCs, and changes local input
 * and camera behaviour while a gun is held. The Send methods write shot, rocket, explosion and
 * sound events to routed-RPC target 0. The matching On handlers return early for the sender's own
 * UID, except the explosion handler. Remote handlers locate the shooter by ZDO ownership and
 * replay muzzle, sound and projectile effects at that player's gun pose. The RPCs are registered
 * in a postfix on ZNet's Awake. Harmony prefixes suppress attack and block input for the local
 * player while a gun is held, and a camera postfix narrows the field of view while aiming.
 */
using UnityEngine;

namespace ValhallaArsenal
{
    internal static class GunNet
    {
        private const string RpcShot = "Guns_Shot";
        private const string RpcRocket = "Guns_Rocket";
        private const string RpcBoom = "Guns_Boom";
        private const string RpcSfx = "Guns_Sfx";

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(RpcShot, OnShot);
            rpc.Register<Vector3, Vector3>(RpcRocket, OnRocket);
            rpc.Register<Vector3>(RpcBoom, OnBoom);
            rpc.Register<string>(RpcSfx, OnSfx);
        }

        /// <summary>
        /// True only when the RPC system and ZNet exist and at least one peer is connected, so solo
        /// play skips every send that checks it.
        /// </summary>
        private static bool Online => ZRoutedRpc.instance != null && ZNet.instance && ZNet.instance.GetPeers().Count > 0;

        private static bool IsSelf(long sender) => sender == ZNet.GetUID();

        /// <summary>
        /// Matches the sender UID against the owner of each player's ZDO and returns the first
        /// match. Returns null if no player is found, for example when the shooter is out of range
        /// or has left.
        /// </summary>
        internal static Player FindPlayer(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView v = p ? p.GetComponent<ZNetView>() : null;
                if (v && v.IsValid() && v.GetZDO().GetOwner() == sender)
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// The write order here must match the read order in OnShot: index, end, hit, normal,
        /// tracer. OnShot reads the index back as a byte, so the written type must stay one byte.
        /// </summary>
        internal static void SendShot(GunDef g, Vector3 end, bool hit, Vector3 normal, bool tracer)
        {
            if (!Online)
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(g.Index);
            pkg.Write(end);
            pkg.Write(hit);
            pkg.Write(normal);
            pkg.Write(tracer);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShot, pkg);
        }

        internal static void SendRocket(Vector3 pos, Vector3 dir)
        {
            if (Online)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRocket, pos, dir);
            }
        }

        /// <summary>
        /// Checks only that the RPC system exists, not Online, so the explosion still goes through
        /// the RPC when playing alone. Without the RPC system, the visual plays locally instead.
        /// </summary>
        internal static void SendBoom(Vector3 pos)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBoom, pos);
            }
            else
            {
                GunExplosion.Visual(pos);
            }
        }

        internal static void SendSfx(string clip)
        {
            if (Online)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSfx, clip);
            }
        }

        private static void OnShot(long sender, ZPackage pkg)
        {
            if (IsSelf(sender))
            {
                return;
            }

            // All fields are read before the null checks, so the package is consumed the same way
            // whether or not the gun or player resolves.
            GunDef g = GunDefs.ByIndex(pkg.ReadByte());
            Vector3 end = pkg.ReadVector3();
            bool hit = pkg.ReadBool();
            Vector3 normal = pkg.ReadVector3();
            bool tracer = pkg.ReadBool();

            Player p = FindPlayer(sender);
            if (g == null || !p)
            {
                return;
            }

            GunPose pose = GunPose.Of(p);
            // Without a GunPose, the muzzle falls back to 1.4 units above the player's feet, using
            // the body's rotation.
            Vector3 muzzle = pose ? pose.MuzzlePos : p.transform.position + Vector3.up * 1.4f;
            Quaternion rot = pose ? pose.GunRotation : p.transform.rotation;
            if (pose)
            {
                pose.Kick(0.6f);
            }

            GunFx.Shot(g, muzzle, rot, end, hit, normal, tracer);
            if (!g.IsLauncher)
            {
                // The casing spawns 0.45 units behind the muzzle along the gun's forward axis.
                // Launchers eject no casing.
                GunFx.Casing(muzzle - rot * Vector3.forward * 0.45f, rot);
            }
        }

        private static void OnRocket(long sender, Vector3 pos, Vector3 dir)
        {
            if (IsSelf(sender))
            {
                return;
            }

            Player shooter = FindPlayer(sender);
            // The fire sound uses the first launcher definition in the list, because the rocket
            // RPC carries no gun index.
            GunDef gun = GunDefs.Guns.Find(x => x.IsLauncher);
            if (shooter)
            {
                GunPose pose = GunPose.Of(shooter);
                if (pose)
                {
                    pose.Kick(1.0f);
                }
            }

            if (gun != null)
            {
                GunFx.FireSound(gun, pos, null);
            }

            GunFx.MuzzleFlash(pos, dir, 1.8f);
            // The backblast sits 1.1 units behind the launch point, facing backwards.
            GunFx.Backblast(pos - dir * 1.1f, -dir);
            // The shooter may be null here if the player was not found. The sender UID is still
            // passed on.
            Rocket.Launch(pos, dir, shooter, false, sender);
        }

        /// <summary>
        /// The sender's own explosion also arrives here, so the visual plays on every client. Only
        /// remote senders have their replayed rocket visual removed.
        /// </summary>
        private static void OnBoom(long sender, Vector3 pos)
        {
            if (!IsSelf(sender))
            {
                Rocket.RemoveVisual(sender);
            }

            GunExplosion.Visual(pos);
        }

        private static void OnSfx(long sender, string clip)
        {
            if (IsSelf(sender))
            {
                return;
            }

            Player p = FindPlayer(sender);
            if (p)
            {
                // The sound plays 1.3 units above the remote player and is attached to that
                // player's transform.
                GunAssets.Play(GunAssets.Clip(clip), p.transform.position + Vector3.up * 1.3f, p.transform, 0.9f, 30f, 0.04f);
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class NetPatches
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
        private static void ZNetAwake()
        {
            if (ZRoutedRpc.instance != null)
            {
                GunNet.Register(ZRoutedRpc.instance);
            }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class GunPatches
    {
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
        private static void NoVanillaAttack(
            Player __instance,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold)
        {
            // Only the local player's input is cleared. All six attack and block flags are set to
            // false before SetControls runs.
            if (__instance == Player.m_localPlayer && GunController.HoldingGun(__instance))
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
            }
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool NoVanillaSwing(Humanoid __instance, ref bool __result)
        {
            if (__instance is Player p && p == Player.m_localPlayer && GunController.HoldingGun(p))
            {
                __result = false;
                // Returning false skips the original method, and the false result reports that no
                // attack started.
                return false;
            }

            return true;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        private static bool ReloadInsteadOfHide(Humanoid __instance, ref bool __result)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer || !GunController.HoldingGun(p))
            {
                return true;
            }

            // The original method runs unless the reload key went down this frame. In that case
            // hiding is skipped and false is returned.
            if (!ZInput.GetKeyDown(Cfg.KeyReload.Value, true))
            {
                return true;
            }

            __result = false;
            return false;
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static void Zoom(GameCamera __instance)
        {
            float w = GunController.AdsWeight;
            if (w <= 0.001f)
            {
                return;
            }

            Camera cam = __instance.GetComponent<Camera>();
            if (!cam)
            {
                return;
            }

            // The zoom factor eases from 1 toward the configured zoom, which is clamped to at
            // least 1. For example, with a zoom of 2 and a weight of 0.5, smoothstep gives 0.5,
            // the factor is 1.5, and a 60 degree view becomes 40 degrees.
            float factor = Mathf.Lerp(1f, Mathf.Max(1f, Cfg.AdsZoom.Value), Mathf.SmoothStep(0f, 1f, w));
            cam.fieldOfView /= factor;
            if (__instance.m_skyCamera)
            {
                // The sky camera copies the narrowed field of view so the sky zooms with the
                // scene.
                __instance.m_skyCamera.fieldOfView = cam.fieldOfView;
            }
        }
    }
}
