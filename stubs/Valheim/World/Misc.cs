// Stand-in for smaller Valheim world/UI pieces (MaterialMan, ShaderProps, CameraEffects, Raven, Trap, TriggerSpawner, PrivateArea,
// DropOnDestroyed, DLCMan, CinematicsManager, Ship, Vagon, Floating, settings GUI) and for MagicaCloth2: keep values, draw and simulate nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.PostProcessing;

/// <summary>
/// Most types here hold plain values or have empty bodies, and the few methods only store, look up
/// or return what callers put in.
/// </summary>
public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    private void Awake() => instance = this;

    /// <summary>
    /// The instant argument is ignored. The colour is only recorded per object and property id, and
    /// no renderer or material changes.
    /// </summary>
    public void SetValue(GameObject go, int nameID, Color value, bool instant = false)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
            m_values[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values))
            values.Remove(nameID);
    }
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    public PostProcessingBehaviour m_postProcessing;

    private void Awake()
    {
        instance = this;
        m_postProcessing = GetComponent<PostProcessingBehaviour>();
    }
}

public class Raven : MonoBehaviour
{
    public GameObject m_visual;
}

public class Trap : MonoBehaviour
{
}

public class TriggerSpawner : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored, so a denied check never makes a ward flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return m_allAreas.TrueForAll(a => !a || Vector3.Distance(a.transform.position, point) > a.m_radius + radius
            || a.GetComponent<Piece>()?.GetCreator() == me || a.m_permitted.Contains(me));
    }
}

public class DLCMan
{
    private static DLCMan m_instance;
    public List<string> m_installed = new List<string>();

    public static DLCMan instance => m_instance ?? (m_instance = new DLCMan());

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

public static class CinematicsManager
{
    public static bool m_playing;

    public static bool IsPlaying() => m_playing;
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

public static class Floating
{
    /// <summary>
    /// This returns one flat level for every point, wave factor and liquid type, with no waves. It
    /// falls back to 30 when there is no ZoneSystem instance.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
}

namespace Valheim.SettingsGui
{
    public class AccessibilitySettings : MonoBehaviour
    {
        /// <summary>
        /// This completes at once without applying any setting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task OnOkAsync() => Task.CompletedTask;
    }
}

namespace MagicaCloth2
{
    public struct VertexAttribute
    {
        public byte Value;

        public static readonly VertexAttribute Fixed = new VertexAttribute { Value = 1 };
        public static readonly VertexAttribute Move = new VertexAttribute { Value = 2 };
    }

    public enum ClothMeshWriteMode
    {
        Position,
        PositionAndNormal
    }

    public enum ClothUpdateMode
    {
        Normal,
        UnityPhysics,
        Unscaled
    }

    public class CurveSerializeData
    {
        public float value;
        public float startValue;
        public float endValue;
        public bool useCurve;

        public void SetValue(float v) => value = v;

        public void SetValue(float v, float start, float end, bool curve)
        {
            value = v;
            startValue = start;
            endValue = end;
            useCurve = curve;
        }
    }

    public class CullingSettings
    {
        public enum CameraCullingMode
        {
            Off,
            Reset,
            Keep
        }

        public CameraCullingMode cameraCullingMode;
    }

    public class ReductionSettings
    {
        public float simpleDistance;
        public float shapeDistance;
    }

    public class DistanceConstraint
    {
        public CurveSerializeData stiffness = new CurveSerializeData();
    }

    public class TriangleBendingConstraint
    {
        public float stiffness;
    }

    public class AngleConstraint
    {
        public CurveSerializeData stiffness = new CurveSerializeData();
        public float velocityAttenuation;
    }

    public class InertiaConstraint
    {
        public enum TeleportMode
        {
            None,
            Reset,
            Keep
        }

        public float worldInertia;
        public float localInertia;
        public TeleportMode teleportMode;
        public float teleportDistance;
        public float teleportRotation;
    }

    public class WindSettings
    {
        public float influence;
    }

    public class ColliderCollisionConstraint
    {
        public enum Mode
        {
            None,
            Point,
            Edge
        }

        public Mode mode;
        public float friction;
        public List<ColliderComponent> colliderList = new List<ColliderComponent>();
    }

    public class ColliderComponent : MonoBehaviour
    {
    }

    public class ClothSerializeData
    {
        public ClothProcess.ClothType clothType;
        public List<Renderer> sourceRenderers = new List<Renderer>();
        public ClothMeshWriteMode meshWriteMode;
        public ClothUpdateMode updateMode;
        public CullingSettings cullingSettings = new CullingSettings();
        public ReductionSettings reductionSetting = new ReductionSettings();
        public float gravity;
        public CurveSerializeData damping = new CurveSerializeData();
        public CurveSerializeData radius = new CurveSerializeData();
        public DistanceConstraint distanceConstraint = new DistanceConstraint();
        public TriangleBendingConstraint triangleBendingConstraint = new TriangleBendingConstraint();
        public AngleConstraint angleRestorationConstraint = new AngleConstraint();
        public InertiaConstraint inertiaConstraint = new InertiaConstraint();
        public WindSettings wind = new WindSettings();
        public ColliderCollisionConstraint colliderCollisionConstraint = new ColliderCollisionConstraint();
    }

    public class ClothSerializeData2
    {
        public List<VertexAttribute[]> vertexAttributeList = new List<VertexAttribute[]>();
    }

    public struct ResultCode
    {
        public enum Code
        {
            None,
            Success,
            Error
        }

        public Code Result;

        public bool IsError() => Result == Code.Error;
    }

    public class ClothProcess
    {
        public enum ClothType
        {
            MeshCloth,
            BoneCloth
        }

        public ResultCode Result;

        public void Dispose() => Result.Result = ResultCode.Code.None;
    }

    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData = new ClothSerializeData();
        public ClothProcess Process = new ClothProcess();
        private readonly ClothSerializeData2 m_data2 = new ClothSerializeData2();
        private bool m_autoBuild = true;
        private bool m_built;

        public event Action<MagicaCloth, bool> OnBuildComplete;

        public ClothSerializeData2 GetSerializeData2() => m_data2;

        public void DisableAutoBuild() => m_autoBuild = false;

        /// <summary>
        /// Initialize does nothing in this stub.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Unlike MagicaCloth2, nothing is built or simulated. Success only means at least one
        /// source renderer is listed, and OnBuildComplete is raised at once with that result.
        /// </summary>
        public bool BuildAndRun()
        {
            bool ok = SerializeData.sourceRenderers.Count > 0;
            Process.Result.Result = ok ? ResultCode.Code.Success : ResultCode.Code.Error;
            m_built = ok;
            OnBuildComplete?.Invoke(this, ok);
            return ok;
        }

        public bool IsValid() => m_built;

        private void Start()
        {
            if (m_autoBuild && !m_built)
                BuildAndRun();
        }
    }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;

        public PlatformUserID(string userID) => m_userID = userID;

        public override string ToString() => m_userID ?? "";
    }
}
