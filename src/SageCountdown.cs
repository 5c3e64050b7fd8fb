/*
 * Shows the whole seconds left on an active Sage state as a number over the matching buff icon.
 * Install hooks the buff display so each display keeps its body on a SageBuffSource, and gives
 * every icon showing Plugin.SageBuff this component. Each LateUpdate the component finds that body
 * through its parents, reads its SageController and shows or hides its label.
 */
using R2API;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace JiraiyaMod
{
    public sealed class SageCountdown : MonoBehaviour
    {
        RoR2.UI.BuffIcon icon;
        TextMeshProUGUI label;

        public static void Install()
        {
            On.RoR2.UI.BuffDisplay.SetSource += (orig, display, body) =>
            {
                // orig runs first; the body is then stored on one SageBuffSource per display,
                // reused on later calls, so icons can find it in their parents.
                orig(display, body);
                (display.GetComponent<SageBuffSource>() ?? display.gameObject.AddComponent<SageBuffSource>()).Body = body;
            };
            // The component is added once per icon object and stays when that icon later shows
            // another buff, which is why LateUpdate checks the buff again.
            On.RoR2.UI.BuffIcon.UpdateIcon += (orig, item) =>
            {
                orig(item);
                if (item.buffDef == Plugin.SageBuff && !item.GetComponent<SageCountdown>()) item.gameObject.AddComponent<SageCountdown>();
            };
        }

        void Awake()
        {
            icon = GetComponent<RoR2.UI.BuffIcon>();
            // The child stretches over the whole icon, and raycasts are turned off so the number
            // does not catch clicks.
            var child = new GameObject("Sage remaining seconds", typeof(RectTransform));
            child.transform.SetParent(transform, false);
            label = child.AddComponent<TextMeshProUGUI>();
            if (icon.stackCount) label.font = icon.stackCount.font;
            label.fontSize = 16f; label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.BottomRight;
            label.raycastTarget = false; label.color = Color.white;
            label.outlineColor = Color.black; label.outlineWidth = .2f;
            var r = child.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
        }

        void LateUpdate()
        {
            var source = GetComponentInParent<SageBuffSource>();
            var sage = source && source.Body ? source.Body.GetComponent<SageController>() : null;
            label.enabled = icon.buffDef == Plugin.SageBuff && sage && sage.Active;
            // Remaining time is clamped at zero and rounded up, so 4.2 seconds left shows 5 and an
            // end already passed shows 0.
            if (label.enabled) label.text = Mathf.CeilToInt(Mathf.Max(0f, sage.EndAt - SageController.Now)).ToString();
        }
    }
}
