/*
 * Unity component type that adds no fields or behaviour beyond MonoBehaviour.
 */
using UnityEngine;

public class CharacterDownloader : MonoBehaviour
{
}
