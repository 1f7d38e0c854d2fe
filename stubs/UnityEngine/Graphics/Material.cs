// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: property values are kept by id
// (stable per name) so that what the code sets can be read back; no shader code exists or runs.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    // Values by property id, shared by materials, property blocks and the shader globals.
    public partial class PropertyValues
    {
        internal Dictionary<int, object> itsValues = new Dictionary<int, object>();

        public void SetFloat(int theId, float theValue) { itsValues[theId] = theValue; }
        public void SetFloat(string theName, float theValue) { SetFloat(Shader.PropertyToID(theName), theValue); }
        public void SetInt(int theId, int theValue) { itsValues[theId] = theValue; }
        public void SetColor(int theId, Color theValue) { itsValues[theId] = theValue; }
        public void SetVector(int theId, Vector4 theValue) { itsValues[theId] = theValue; }
        public void SetColor(string theName, Color theValue) { SetColor(Shader.PropertyToID(theName), theValue); }
        public void SetTexture(int theId, Texture theValue) { itsValues[theId] = theValue; }
        public void SetTexture(string theName, Texture theValue) { SetTexture(Shader.PropertyToID(theName), theValue); }
        public void SetBuffer(int theId, GpuBufferBase theValue) { itsValues[theId] = theValue; }
        public void SetBuffer(string theName, GpuBufferBase theValue) { SetBuffer(Shader.PropertyToID(theName), theValue); }

        /// <summary>
        /// A value read as a type other than the one it was stored as gives the default. For
        /// example, after SetInt(id, 3), GetFloat(id) returns 0 here, whereas Unity stores SetInt
        /// values as floats and GetFloat returns 3.
        /// </summary>
        T Get<T>(int theId) { return itsValues.TryGetValue(theId, out object aValue) && aValue is T t ? t : default; }
        public float GetFloat(int theId) { return Get<float>(theId); }
        public float GetFloat(string theName) { return GetFloat(Shader.PropertyToID(theName)); }
        public int GetInt(int theId) { return Get<int>(theId); }
        public Color GetColor(int theId) { return Get<Color>(theId); }
        public Color GetColor(string theName) { return GetColor(Shader.PropertyToID(theName)); }
        public Texture GetTexture(int theId) { return Get<Texture>(theId); }
        public Texture GetTexture(string theName) { return GetTexture(Shader.PropertyToID(theName)); }
    }

    public partial class MaterialPropertyBlock : PropertyValues { }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> sIds = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> sShaders = new Dictionary<string, Shader>();
        internal static readonly PropertyValues sGlobals = new PropertyValues();

        public static int PropertyToID(string theName)
        {
            lock (sIds)
            {
                if (!sIds.TryGetValue(theName, out int aId)) sIds[theName] = aId = sIds.Count + 1;
                return aId;
            }
        }

        // Shader assets are not shipped; every name finds a named shader object.
        public static Shader Find(string theName)
        {
            // For a name with no shader, Unity returns null. Here a new Shader is created and
            // cached instead, so repeated calls with the same name return the same object.
            if (!sShaders.TryGetValue(theName, out Shader aShader) || aShader == null) sShaders[theName] = aShader = new Shader { name = theName };
            return aShader;
        }

        public static void SetGlobalInt(int theId, int theValue) { sGlobals.SetInt(theId, theValue); }
        public static void SetGlobalInt(string theName, int theValue) { sGlobals.SetInt(PropertyToID(theName), theValue); }
        public static void SetGlobalFloat(int theId, float theValue) { sGlobals.SetFloat(theId, theValue); }
        public static void SetGlobalVector(int theId, Vector4 theValue) { sGlobals.SetVector(theId, theValue); }
        public static void SetGlobalTexture(string theName, Texture theValue) { sGlobals.SetTexture(theName, theValue); }
        public static void SetGlobalBuffer(int theId, GpuBufferBase theValue) { sGlobals.SetBuffer(theId, theValue); }
    }

    public partial class Material : Object
    {
        static readonly int sMainTex = Shader.PropertyToID("_MainTex");
        internal PropertyValues itsProperties = new PropertyValues();

        public Shader shader { get; set; }

        public Material(Shader theShader) { shader = theShader; name = theShader != null ? theShader.name : ""; }
        public Material(Material theSource)
        {
            shader = theSource.shader;
            name = theSource.name;
            itsProperties.itsValues = new Dictionary<int, object>(theSource.itsProperties.itsValues);
        }


        protected internal override Object CloneForInstantiate() { return new Material(this); }

        /// <summary>
        /// This always uses the _MainTex slot. In Unity, mainTexture follows the property that the
        /// shader marks as its main texture, so for such shaders this stub reads and writes a
        /// different slot than Unity does.
        /// </summary>
        public Texture mainTexture { get { return GetTexture(sMainTex); } set { SetTexture(sMainTex, value); } }


        public void SetFloat(int theId, float theValue) { itsProperties.SetFloat(theId, theValue); }
        public void SetFloat(string theName, float theValue) { itsProperties.SetFloat(theName, theValue); }
        public void SetColor(int theId, Color theValue) { itsProperties.SetColor(theId, theValue); }
        public void SetColor(string theName, Color theValue) { itsProperties.SetColor(theName, theValue); }
        public void SetTexture(int theId, Texture theValue) { itsProperties.SetTexture(theId, theValue); }
        public void SetTexture(string theName, Texture theValue) { itsProperties.SetTexture(theName, theValue); }
        public void SetBuffer(int theId, GpuBufferBase theValue) { itsProperties.SetBuffer(theId, theValue); }
        public void SetBuffer(string theName, GpuBufferBase theValue) { itsProperties.SetBuffer(theName, theValue); }
        public float GetFloat(int theId) { return itsProperties.GetFloat(theId); }
        public float GetFloat(string theName) { return itsProperties.GetFloat(theName); }
        public Color GetColor(int theId) { return itsProperties.GetColor(theId); }
        public Color GetColor(string theName) { return itsProperties.GetColor(theName); }
        public Texture GetTexture(int theId) { return itsProperties.GetTexture(theId); }
        public Texture GetTexture(string theName) { return itsProperties.GetTexture(theName); }
    }
}
