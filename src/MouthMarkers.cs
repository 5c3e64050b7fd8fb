/*
 * Draws a debug marker at each of the model's three mouth sockets. Each LateUpdate creates any
 * missing marker: a small coloured sphere with a TextMesh label. It then reparents the marker to
 * its socket bone, snaps it to the socket position, lifts the label above it and turns the label
 * toward Facing, or toward the main camera when Facing is unset. OnDestroy removes the spheres.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JiraiyaMod
{
    // Debug markers for the three mouth sockets, placed after animation and
    // labelled facing the camera.
    [DefaultExecutionOrder(1500)]
    public sealed class MouthMarkers : MonoBehaviour
    {
        public Visual Model;
        public Camera Facing;
        readonly List<GameObject> marks = new List<GameObject>();
        void LateUpdate()
        {
            if (!Model) return;
            // sockets, labels and colors are parallel arrays, indexed together by i.
            string[] sockets = { "mouth", "pa_mouth", "ma_mouth" }, labels = { "JIRAIYA OIL", "PA WIND", "MA FIRE" };
            Color[] colors = { Color.yellow, Color.cyan, Color.red };
            for (int i = 0; i < 3; i++)
            {
                // Markers persist in marks, so each index is built only on the first frame it is
                // reached.
                if (marks.Count <= i)
                {
                    // The collider is removed so the marker takes no part in physics.
                    var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere); Destroy(marker.GetComponent<Collider>());
                    marker.transform.localScale = Vector3.one * .018f; marker.GetComponent<Renderer>().material.color = colors[i];
                    var text = new GameObject(labels[i]).AddComponent<TextMesh>(); text.text = labels[i]; text.fontSize = 32;
                    text.characterSize = .008f; text.color = colors[i]; text.anchor = TextAnchor.MiddleCenter;
                    // The inverse scale cancels the sphere's 0.018 scale, giving the label a world
                    // scale of 1, so characterSize alone sets its text size.
                    text.transform.SetParent(marker.transform, false); text.transform.localScale = Vector3.one / .018f;
                    marks.Add(marker);
                }
                var mark = marks[i];
                mark.transform.SetParent(Model.Bone(sockets[i]), true);
                mark.transform.position = Model.Socket(sockets[i], Vector3.zero);
                var label = mark.GetComponentInChildren<TextMesh>();
                // Heights of 0.16, 0.19 and 0.22 stack the three labels so they do not overlap.
                label.transform.position = mark.transform.position + Vector3.up * (.16f + i * .03f);
                var eye = Facing ? Facing : Camera.main;
                // Aims the label's forward axis from the camera through the marker, so the text
                // faces the viewer.
                if (eye) label.transform.rotation = Quaternion.LookRotation(mark.transform.position - eye.transform.position);
            }
        }
        /// <summary>
        /// Markers are parented to model bones, not to this object, so they must be destroyed here
        /// explicitly.
        /// </summary>
        void OnDestroy() { foreach (var m in marks) if (m) Destroy(m); }
    }
}
