/*
 * Unity component that keeps a character's name, sprite image, model object and Vuforia image
 * target as private per-instance fields.
 */
using UnityEngine;
using UnityEngine.UI;
using Vuforia;

public class Character : MonoBehaviour
{
    private string characterName;
    private Image charaterSprite;
    private GameObject characterModel;
    private ImageTarget characterToken;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
