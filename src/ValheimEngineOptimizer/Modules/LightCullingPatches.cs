/*
 * Runs a light culling manager through three Harmony postfixes. After the local player spawns, a
 * manager that persists across scene loads is created and scans the lights already present. Each
 * object later built by ZNetScene.CreateObject has its Light components, inactive children
 * included, registered with that manager. ZNet.Shutdown destroys the manager's game object. The
 * manager's static Instance links the three patches, and registration is skipped while it is null.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class LightCullingPatches
    {
        /// <summary>
        /// 将管理器延迟绑定到主机或者本地化玩家生成完成后
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void AddLightManagers_Postfix(Player __instance)
        {
            // 确保仅由本机主控端生成管理器，避免影响其他同机玩家或无界面的专用服务器环境
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // The null check stops a repeated OnSpawned for the local player from building a
            // second manager while one is present.
            if (VPOLightCullingManager.Enabled && VPOLightCullingManager.Instance == null)
            {
                GameObject managerObj = new GameObject("_VPO_LightCullingGroupManager");
                Object.DontDestroyOnLoad(managerObj);
                VPOLightCullingManager manager = managerObj.AddComponent<VPOLightCullingManager>();
                // Lights created before this point are never seen by the CreateObject postfix, so
                // this scan is what covers them.
                manager.ScanSceneLights();
            }
        }

        /// <summary>
        /// 拦截游戏原生对象的生成，监测其附带的光源组件并动态加入管控组
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        private static void OnObjectInstantiated_Postfix(GameObject __result)
        {
            if (__result == null || !VPOLightCullingManager.Enabled)
            {
                return;
            }

            if (VPOLightCullingManager.Instance == null)
            {
                return;
            }

            // Passing true includes inactive children, so lights that are switched on later are
            // registered too.
            Light[] lights = __result.GetComponentsInChildren<Light>(true);
            if (lights == null || lights.Length == 0)
            {
                return;
            }

            for (int i = 0; i < lights.Length; i++)
            {
                Light l = lights[i];
                if (l != null)
                {
                    VPOLightCullingManager.Instance.RegisterLight(l);
                }
            }
        }

        /// <summary>
        /// 当离开服务器或关闭游戏时解除监听以释放引用
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        private static void OnShutdownCleanup()
        {
            if (VPOLightCullingManager.Instance != null)
            {
                Object.Destroy(VPOLightCullingManager.Instance.gameObject);
            }
        }
    }
}
