using UnityEngine;
using Vuforia;
#if UNITY_5_3_OR_NEWER
using UnityEngine.SceneManagement;
#else
using UnityEngine.SceneManagement;
#endif

public class VuforiaInit : MonoBehaviour
{
    private void Awake()
    {
        VuforiaRuntime.Instance.InitVuforia();
    }
}
