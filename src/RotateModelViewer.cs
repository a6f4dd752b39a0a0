using Evleren.Ardent.Data;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RotateModelViewer : MonoBehaviour
{
    public GameObject objectToMove;
    public GameObject cameraRotateObject;

    public Camera modelViewCam;

    public float rotSpeed = 30.0f;

    public float maxYRotation;
    public float minYRotation;

    public float cutoff = 10.0f;
    public float defaultFOV = 60;

    private Texture2D m_screenTexture;

    void OnMouseDrag()
    {
        if (objectToMove == null)
        {
            return;
        }

        float x = Input.GetAxis("Mouse X") * rotSpeed * Mathf.Deg2Rad;
        float y = Input.GetAxis("Mouse Y") * rotSpeed * Mathf.Deg2Rad;

        //Rotate (y-axis, x-axis)
        objectToMove.transform.Rotate(Vector3.up, -x);

        //Create rotation for these parameters, rotation should then stop at pre-set limits
        cameraRotateObject.transform.Rotate(Vector3.right, -y);

        Vector3 clampVector = cameraRotateObject.transform.eulerAngles;
        clampVector.x = Mathf.Clamp(clampVector.x, minYRotation, maxYRotation);
        clampVector.y = 0;
        clampVector.z = 0;
        cameraRotateObject.transform.eulerAngles = clampVector;
    }

    public void CentreObject()
    {
        objectToMove.transform.rotation = Quaternion.identity;
    }

    public void FitToScreen()
    {
        modelViewCam.fieldOfView = defaultFOV;
        StartCoroutine(CameraZoomToFit());
    }

    public IEnumerator CameraZoomToFit()
    {
        bool hasHitEdge = false;

        yield return new WaitForEndOfFrame();

        //While the edges of the camera don't ever change between frames
        modelViewCam.targetTexture = new RenderTexture((int)(Screen.width * modelViewCam.rect.size.x), (int)(Screen.height * modelViewCam.rect.size.y), 24);
        m_screenTexture = new Texture2D(modelViewCam.targetTexture.width, modelViewCam.targetTexture.height);
        // The field of view narrows no further than the cutoff, in case no edge is ever hit.
        while (!hasHitEdge && modelViewCam.fieldOfView > cutoff)
        {
            RenderTexture.active = modelViewCam.targetTexture;
            modelViewCam.Render();
            m_screenTexture.ReadPixels(new Rect(0, 0, m_screenTexture.width, m_screenTexture.height), 0, 0);
            m_screenTexture.Apply();

            //We're gonna use the bottom left pixel as a default, assuming it is the correct colour
            Color startColor = m_screenTexture.GetPixel(0, 0);
            Vector3 startPixel = new Vector3(startColor.linear.r, startColor.linear.g, startColor.linear.b);

            //Loop through the strips near the left and right edges to see if we have hit an edge
            for (int x = 0; x < m_screenTexture.width; x++)
            {
                //Ignore columns outside the edge strips
                if (x < m_screenTexture.width * 0.13f || x > m_screenTexture.width * 0.87f)
                    continue;
                if (x > m_screenTexture.width * 0.15f && x < m_screenTexture.width * 0.85f)
                    continue;

                for (int y = 0; y < m_screenTexture.height; y++)
                {
                    Color currPixel = m_screenTexture.GetPixel(x, y);
                    Vector3 currPixelColor = new Vector3(currPixel.linear.r, currPixel.linear.g, currPixel.linear.b);

                    if (startPixel != currPixelColor)
                    {
                        hasHitEdge = true;
                        break;
                    }
                }

                if (hasHitEdge)
                {
                    break;
                }
            }

            //reduce field of view if it hasn't been found
            if (!hasHitEdge)
            {
                modelViewCam.fieldOfView -= 2.0f;
            }
        }
        
        //Break loop if have hit an edge or the cutoff.
        Debug.Log("Has hit, quitting");
        modelViewCam.targetTexture = null;
        System.GC.Collect();
        Resources.UnloadUnusedAssets();
        yield return null;
    }
}
