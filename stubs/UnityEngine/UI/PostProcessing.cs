// Stand-in for Unity's Post Processing Stack v1 (UnityEngine.PostProcessing): a profile that keeps the
// model settings; no effect is rendered.
namespace UnityEngine.PostProcessing
{
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    /// <summary>
    /// Only the color grading and vignette models exist here, while a Post Processing v1 profile in
    /// Unity also holds bloom, depth of field and the other effect models.
    /// </summary>
    public class PostProcessingProfile : ScriptableObject
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
        public VignetteModel vignette = new VignetteModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public class ColorGradingModel : PostProcessingModel
    {
        public struct BasicSettings
        {
            public float postExposure, temperature, saturation, contrast;

            public static BasicSettings defaultSettings => new BasicSettings { saturation = 1f, contrast = 1f };
        }

        public struct Settings
        {
            public BasicSettings basic;
        }

        public Settings settings { get; set; } = new Settings { basic = BasicSettings.defaultSettings };
    }

    public class VignetteModel : PostProcessingModel
    {
        public enum Mode { Classic }
        public struct Settings
        {
            public Mode mode;
            public Color color;
            public float intensity, smoothness;

            public static Settings defaultSettings => new Settings
            {
                mode = Mode.Classic, color = new Color(0f, 0f, 0f, 1f), intensity = 0.45f, smoothness = 0.2f
            };
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }
}
