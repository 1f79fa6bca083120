// Stand-in for Zorro.Core, the host game's framework: a scene singleton.
using UnityEngine;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        private void Awake() { Instance = (T)this; }
    }
}
