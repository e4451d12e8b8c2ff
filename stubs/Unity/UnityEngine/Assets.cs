// Stand-in for Unity's UnityEngine.ScriptableObject and TextAsset (Unity is not on this machine).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) => this.text = text ?? "";

        public string text { get; }
    }
}
