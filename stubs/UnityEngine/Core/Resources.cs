// Stand-in for UnityEngine.Resources and TextAsset: data files shipped in the Resources folder next to the program.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] itsBytes;
        internal TextAsset(byte[] theBytes) { itsBytes = theBytes; }
        public string text { get { return Encoding.UTF8.GetString(itsBytes); } }
    }

    public static partial class Resources
    {
        // The folder that src/Resources is copied to at build time.
        public static string Folder { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path, Type systemTypeInstance)
        {
            string aDir = Path.GetDirectoryName(Path.Combine(Folder, path));
            string aName = Path.GetFileName(path);
            if (!Directory.Exists(aDir)) return null;
            string aFile = Directory.GetFiles(aDir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == aName);
            // Only TextAsset is ever made. Requests for textures, prefabs or other types give
            // null, though Unity loads them.
            if (aFile == null || !systemTypeInstance.IsAssignableFrom(typeof(TextAsset))) return null;
            return new TextAsset(File.ReadAllBytes(aFile)) { name = aName };
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            lock (Object.sLive) return Object.sLive.OfType<T>().Where(o => o).ToArray();
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // This finishes at once and frees nothing.
            AsyncOperation anOp = new AsyncOperation();
            anOp.Complete();
            return anOp;
        }
    }
}
