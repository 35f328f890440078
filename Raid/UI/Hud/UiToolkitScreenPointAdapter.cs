/*
 * Converts a UI Toolkit panel point to a screen point by inverting the panel's affine screen
 * mapping. It samples RuntimePanelUtils.ScreenToPanel at three screen corners and solves the
 * resulting 2x2 system by Cramer's rule. It returns false instead of a point when the panel,
 * screen size, samples or result are unusable.
 */
using Raid.Core.Space;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Hud
{
    /// <summary>
    /// Аффинная, а не поэлементная математика: точка панели переводится в экранную
    /// обращением ScreenToPanel с учётом Y-flip.
    /// </summary>
    internal static class UiToolkitScreenPointAdapter
    {
        private const float DeterminantEpsilon = 0.000001f;

        public static bool TryPanelPointToScreenPoint(
            IPanel panel,
            Vector2 panelPoint,
            out ScreenPoint screenPoint)
        {
            screenPoint = default;
            if (panel == null || Screen.width <= 0 || Screen.height <= 0 || !IsFinite(panelPoint))
            {
                return false;
            }

            // Three non-collinear samples fully determine an affine map: panel = origin +
            // u·horizontal + v·vertical, where u and v are fractions of screen width and height.
            Vector2 origin = RuntimePanelUtils.ScreenToPanel(panel, Vector2.zero);
            Vector2 width = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(Screen.width, 0f));
            Vector2 height = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(0f, Screen.height));
            if (!IsFinite(origin) || !IsFinite(width) || !IsFinite(height))
            {
                return false;
            }

            Vector2 horizontal = width - origin;
            Vector2 vertical = height - origin;
            float determinant =
                horizontal.x * vertical.y - horizontal.y * vertical.x;
            // A near-zero determinant means the two sampled axes are almost parallel and the map
            // cannot be inverted.
            if (!IsFinite(determinant) || Mathf.Abs(determinant) <= DeterminantEpsilon)
            {
                return false;
            }

            Vector2 delta = panelPoint - origin;
            float widthFraction =
                (delta.x * vertical.y - delta.y * vertical.x) / determinant;
            float heightFractionFromBottom =
                (horizontal.x * delta.y - horizontal.y * delta.x) / determinant;
            float x = widthFraction * Screen.width;
            float yBottomOrigin = heightFractionFromBottom * Screen.height;
            // Worked example on a 1920x1080 screen whose samples are (0,540), (960,540) and (0,0):
            // panel point (480,135) gives u 0.5 and v 0.75, so x is 960 and y is 1080 - 810 = 270,
            // counted from the top edge.
            float y = Screen.height - yBottomOrigin;
            if (!IsFinite(x) || !IsFinite(y))
            {
                return false;
            }

            screenPoint = new ScreenPoint(x, y);
            return true;
        }

        private static bool IsFinite(Vector2 value) =>
            IsFinite(value.x) && IsFinite(value.y);

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
