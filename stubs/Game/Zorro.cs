// Stand-in for the game's own classes (not the real game): its Zorro library - Singleton<T>, plus one plain type each for the Zorro.Core.Serizalization and Zorro.UI namespaces that the mod imports.
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>
    /// A scene object of which one lives at a time: Instance is set in Awake and cleared when it is destroyed.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(Instance, this))
                Instance = null;
        }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
    }
}

namespace Zorro.UI
{
    public class UIPage : MonoBehaviour
    {
    }
}
