/*
 * When this component's object is destroyed, it also asks the active ZNetScene to destroy that
 * object, but only while a scene instance exists.
 */
using UnityEngine;

namespace HeadLamp
{
    public class FxDestroyer : MonoBehaviour
    {
        void OnDestroy()
        {
            if (ZNetScene.instance != null && gameObject != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }
    }
}
