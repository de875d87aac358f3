// Stand-in for Unity's application and scene services (UnityEngine.CoreModule): where the game keeps its
// files (persistentDataPath, a folder under the system temp directory unless set), and the
// UnityEngine.SceneManagement namespace the plug-in imports.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string dataPath;

        /// <summary>A writable folder for save files; created when first read.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (dataPath == null) dataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "Zeekerss", "Lethal Company");
                Directory.CreateDirectory(dataPath);
                return dataPath;
            }
            set => dataPath = value;
        }
    }

    public static class Screen { }

    public static class GUI { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
