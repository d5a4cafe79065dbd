// Stand-in for the Unity engine (UnityEngine.dll): the settings and the one operation that the plug-in touches.
namespace UnityEngine
{
    public class MonoBehaviour { }

    public enum ThreadPriority { Low, BelowNormal, Normal, High }

    public static class Application
    {
        public static ThreadPriority backgroundLoadingPriority { get; set; }
    }

    public static class QualitySettings
    {
        public static int asyncUploadTimeSlice { get; set; }
        public static int asyncUploadBufferSize { get; set; }
        public static bool asyncUploadPersistentBuffer { get; set; }
    }

    public class AsyncInstantiateOperation
    {
        // The integration time the engine keeps for every later instantiation.
        public static float IntegrationTimeMS { get; private set; }

        public static void SetIntegrationTimeMS(float integrationTimeMS)
        {
            IntegrationTimeMS = integrationTimeMS;
        }
    }
}
