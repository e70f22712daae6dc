/*
 * Finds the screen area covered by the play field's note areas and judge line, pads it slightly,
 * and returns it as fractions of the screen measured from the top-left. It returns null when there
 * is no presenter, no valid screen size, no visible contributing rect, or a box under two pixels
 * on a side.
 */
using System;
using PlatinaLab.Main.Director;
using PlatinaLab.Main.UI.InGame;
using PlatinaLabMultiplayer.Desktop;
using UnityEngine;

namespace PlatinaLabMultiplayer;

// Finds the native note lane rectangle from the current UGUI layout.
internal static class NoteCaptureRegion
{
    internal static CaptureRegion Read()
    {
        var presenter = PlayDirector.Instance?._gamePresenter;
        if (presenter == null) return null!;
        var width = Screen.width;
        var height = Screen.height;
        if (width <= 0 || height <= 0) return null!;

        // One four-corner buffer is reused for every rect, and the bounds start infinite so the
        // first corner sets them.
        var screen = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        var left = float.PositiveInfinity;
        var bottom = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var top = float.NegativeInfinity;

        void Add(RectTransform rect)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var canvas = rect.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // Overlay canvases map corners with a null camera; other render modes need the canvas
            // camera, so a rect on such a canvas without one adds nothing.
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && camera == null) return;

            rect.GetWorldCorners(screen);
            for (var i = 0; i < 4; i++)
            {
                var point = RectTransformUtility.WorldToScreenPoint(camera, screen[i]);
                left = Math.Min(left, point.x);
                right = Math.Max(right, point.x);
                bottom = Math.Min(bottom, point.y);
                top = Math.Max(top, point.y);
            }
        }

        Add(presenter._normalNoteArea);
        Add(presenter._plusNoteArea);
        Add(presenter._pitchNoteArea);
        Add(presenter._judgeLineObject);
        if (!float.IsFinite(left) || !float.IsFinite(top)) return null!;

        // The padding is 0.6% of screen height on each side, e.g. 6.48 px on a 1080-pixel-high
        // screen, clamped into the screen.
        var pad = Screen.height * 0.006f;
        left = Math.Clamp(left - pad, 0f, width);
        right = Math.Clamp(right + pad, 0f, width);
        bottom = Math.Clamp(bottom - pad, 0f, height);
        top = Math.Clamp(top + pad, 0f, height);
        if (right - left < 2f || top - bottom < 2f) return null!;
        // Screen y grows upward, so the top edge becomes 1 - top/height; e.g. top 986.48 on a 1080
        // screen gives about 0.087.
        return new CaptureRegion((double)(left / width), (double)(1f - top / height),
            (double)((right - left) / width), (double)((top - bottom) / height));
    }
}
