// Stand-in for Unity's UnityEngine.Rendering enums: values renderers and meshes keep.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off }
    public enum ReflectionProbeUsage { Off }
    public enum IndexFormat { UInt16, UInt32 }
}
