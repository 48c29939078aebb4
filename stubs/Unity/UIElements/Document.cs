// Stand-in for UI Toolkit's UIDocument and PanelSettings: a panel whose root is sized to the screen.
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UIDocument: the first read of rootVisualElement builds a root and a Panel sized to
    /// the screen divided by PanelSettings' pixels per unit, and destroying the component removes
    /// that panel.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float match { get; set; }

        internal float PixelsPerUnit
        {
            get
            {
                if (scaleMode == PanelScaleMode.ConstantPixelSize || referenceResolution.x <= 0 || referenceResolution.y <= 0) return scale > 0f ? scale : 1f;
                float w = MathF.Log((float)Screen.width / referenceResolution.x), h = MathF.Log((float)Screen.height / referenceResolution.y);
                return MathF.Exp(w + (h - w) * Math.Clamp(match, 0f, 1f)) * (scale > 0f ? scale : 1f);
            }
        }
    }

    public class UIDocument : MonoBehaviour
    {
        VisualElement root;
        Panel panel;
        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new VisualElement { name = gameObject != null ? gameObject.name + "-container" : "root" };
                    panel = new Panel(root, PanelSize);
                }
                return root;
            }
        }

        Vector2 PanelSize()
        {
            float ppu = panelSettings != null ? panelSettings.PixelsPerUnit : 1f;
            return new Vector2(Screen.width / ppu, Screen.height / ppu);
        }

        void OnEnable() { _ = rootVisualElement; }

        void OnDestroy()
        {
            if (panel == null) return;
            Panel.All.Remove(panel);
            root.Detaching(panel);
            root.ownPanel = null;
        }
    }
}
