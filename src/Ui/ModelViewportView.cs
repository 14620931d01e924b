using System;
using System.Globalization;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;


namespace SteveTheTroll.Ui
{
    // A generic 3D object panel: a strip of the content area showing one model rendered
    // offscreen by an IModelScene against the mod's dark theme.
    //
    // Drag with the left mouse button to orbit the model, with the right one to pan it;
    // + / - and the mouse wheel zoom; Reset puts the view back. The wheel is registered on
    // the frame, so only scrolling over the viewport zooms.
    //
    // Detaching the panel disposes the scene and with it its texture.
    internal static class ModelViewportView
    {
        // The panel: a framed strip sized by FrameHeight, the image filling it, the title
        // top-left, the hint bottom-left and +/-/Reset at the bottom right.
        internal static VisualElement Build(string title, string modelId, Func<IModelScene> makeScene,
                                            ViewerSettings settings, string hint, string reset, string unavailable)
        {
            // A null settings object falls back to the defaults, and Clamp pulls every value into
            // range before the frame height or the orbit reads it.
            settings = settings ?? new ViewerSettings();
            settings.Clamp(UiLog.Verbose);
            VisualElement frame = new VisualElement { name = "kydl-viewport" };
            frame.style.flexShrink = 0f;
            frame.style.height = settings.FrameHeight;
            frame.style.marginTop = 10f;
            frame.style.backgroundColor = UiKit.Track;
            UiKit.Borders(frame, 1f, UiKit.Border);
            UiKit.Radius(frame, 4f);
            // Hidden overflow keeps the absolutely placed image and overlay inside the rounded
            // border.
            frame.style.overflow = Overflow.Hidden;

            IModelScene scene = null;
            // Any failure while making the scene is logged and then handled like a null scene, so
            // the panel still builds and shows the note instead of the viewport.
            try { scene = makeScene != null ? makeScene() : null; }
            catch (Exception e) { UiLog.Error("ModelViewportView: making the 3D scene failed: " + e.GetType().Name + ": " + e.Message); }

            if (scene == null)
            {
                // No scene: a framed title and a note instead of the viewport.
                frame.style.justifyContent = Justify.Center;
                frame.style.alignItems = Align.Center;
                frame.Add(UiKit.Label(title ?? "", 24, UiKit.TextDim, true));
                frame.Add(UiKit.Label(unavailable ?? "", 22, UiKit.TextDim));
                UiLog.Verbose("ModelViewportView: no 3D scene, showing the title '" + title + "' only");
                return frame;
            }

            // The viewport is kept alive only by the callbacks it registers on the frame and the
            // image, so no reference to it is stored here.
            new Viewport(title, modelId, scene, settings, frame, hint, reset);
            return frame;
        }

        // The live viewport: the image, the drag state and the small overlay buttons.
        private sealed class Viewport
        {
            private readonly VisualElement _frame;
            private readonly Image _image;
            private readonly string _modelId;
            private readonly ViewerOrbit _orbit;
            private readonly IModelScene _scene;
            private bool _dragging;
            private Vector2 _last;
            private bool _panning;
            /// <summary>
            /// A value of -1 means no drag is running; OnUp compares against it, so a release with
            /// no drag running is ignored.
            /// </summary>
            private int _dragButton = -1; // the button that started the drag; only its release ends it
            private int _pointer = -1;    // the pointer that started it; another pointer's button is ignored

            internal Viewport(string title, string modelId, IModelScene scene, ViewerSettings settings,
                              VisualElement frame, string hint, string reset)
            {
                _scene = scene;
                _frame = frame;
                _modelId = modelId;
                _orbit = new ViewerOrbit(settings, UiLog.Verbose);

                _image = new Image { name = "kydl-viewport-image", scaleMode = ScaleMode.StretchToFill };
                _image.style.position = Position.Absolute;
                _image.style.left = 0f; _image.style.top = 0f; _image.style.right = 0f; _image.style.bottom = 0f;
                frame.Add(_image);

                Label name = UiKit.Label(title ?? "", 24, UiKit.Gold, true);
                name.style.position = Position.Absolute;
                name.style.left = 10f;
                name.style.top = 6f;
                // Ignored picking lets pointer presses on the title fall through to the image, so
                // a drag can start anywhere under the label.
                name.pickingMode = PickingMode.Ignore;
                frame.Add(name);

                Label help = UiKit.Label(hint ?? "", 18, UiKit.TextDim);
                help.style.position = Position.Absolute;
                help.style.left = 10f;
                help.style.bottom = 8f;
                help.pickingMode = PickingMode.Ignore;
                frame.Add(help);

                VisualElement row = new VisualElement { name = "kydl-viewport-buttons" };
                row.style.position = Position.Absolute;
                row.style.right = 6f;
                row.style.bottom = 4f;
                row.style.flexDirection = FlexDirection.Row;
                // The step zoom and Reset report whether the view changed, and Changed only
                // redraws when it did.
                row.Add(UiControls.Button("+", () => Changed(_orbit.StepZoom(1f), "zoom in button"), false));
                row.Add(UiControls.Button("-", () => Changed(_orbit.StepZoom(-1f), "zoom out button"), false));
                row.Add(UiControls.Button(reset ?? "Reset", () => Changed(_orbit.Reset(), "reset button"), false));
                frame.Add(row);

                _image.RegisterCallback<PointerDownEvent>(OnDown);
                _image.RegisterCallback<PointerMoveEvent>(OnMove);
                _image.RegisterCallback<PointerUpEvent>(OnUp);
                // Losing the capture in any way ends the drag, so a drag cannot stay stuck on
                // after the pointer leaves the panel.
                _image.RegisterCallback<PointerCaptureOutEvent>(e => EndDrag("capture lost"));
                // The wheel goes on the frame rather than the image, so scrolling over the title
                // or the buttons still zooms.
                frame.RegisterCallback<WheelEvent>(OnWheel);

                // The rect is only known once the layout has run, so the texture is sized on
                // each geometry change of the frame.
                frame.RegisterCallback<GeometryChangedEvent>(e => OnResized(frame));
                // Detaching from the panel is the only place the scene is disposed, so a frame
                // that is built but never attached keeps its scene.
                frame.RegisterCallback<DetachFromPanelEvent>(e => Teardown());

                // The model is shown before the reset, and the first render waits for the first
                // geometry change, which gives the texture its size.
                bool shown = _scene.Show(modelId);
                _orbit.Reset();
                UiLog.Verbose("ModelViewportView: 3D viewport built for '" + modelId + "', model "
                              + (shown ? "shown" : "NOT shown (see the ModelViewerRig lines above)") + " (" + settings + ")");
            }

            // Left button drags rotate, right button drags pan. A second button pressed while
            // one drag is already running is ignored.
            private void OnDown(PointerDownEvent e)
            {
                // Left and right button only; the middle one is left to whatever it belongs to.
                if (e.button != (int)MouseButton.LeftMouse && e.button != (int)MouseButton.RightMouse)
                {
                    return;
                }
                // Once a drag is running, any other press is dropped, so the pan flag, the drag
                // button and the pointer cannot change until EndDrag runs.
                if (_dragging)
                {
                    UiLog.Verbose("ModelViewportView: button " + e.button + " pressed during a "
                                  + (_panning ? "pan" : "rotate") + " drag (button " + _dragButton + ") - ignored");
                    return;
                }
                _dragging = true;
                _panning = e.button == (int)MouseButton.RightMouse;
                _dragButton = e.button;
                _pointer = e.pointerId;
                _last = new Vector2(e.position.x, e.position.y);
                // Capturing the pointer keeps the move and up events coming to the image even
                // after the pointer leaves the frame.
                PointerCaptureHelper.CapturePointer(_image, e.pointerId);
                e.StopPropagation();
                UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag started at " + P(_last)
                              + " (button " + e.button + ", pointer " + e.pointerId + ", frame "
                              + FrameHeightPx().ToString("0", CultureInfo.InvariantCulture) + " UI px high)");
            }

            private void OnMove(PointerMoveEvent e)
            {
                // Moves from pointers that did not start the drag are dropped, so a second pointer
                // cannot move the view.
                if (!_dragging || e.pointerId != _pointer)
                {
                    return;
                }
                Vector2 now = new Vector2(e.position.x, e.position.y);
                // The delta is in panel coordinates, so one pointer moving from (100, 50) to (104,
                // 47) gives a delta of (4, -3).
                Vector2 delta = now - _last;
                _last = now;
                // A zero delta returns early, and nothing is drawn or logged for it.
                if (delta.sqrMagnitude <= 0f)
                {
                    return;
                }
                // Pan takes the frame height so the orbit can scale the pan; Drag only gets the
                // raw delta.
                if (_panning ? _orbit.Pan(delta.x, delta.y, FrameHeightPx())
                             : _orbit.Drag(delta.x, delta.y))
                {
                    Draw(null);
                }
                e.StopPropagation();
            }

            private void OnUp(PointerUpEvent e)
            {
                // Only the release of the button that started the drag, from the same pointer,
                // ends it; releasing another button changes nothing.
                if (e.button != _dragButton || e.pointerId != _pointer)
                {
                    return;
                }
                // The capture is checked first, because it may already have been lost; if it was,
                // the capture-lost callback may already have ended the drag.
                if (PointerCaptureHelper.HasPointerCapture(_image, e.pointerId))
                {
                    PointerCaptureHelper.ReleasePointer(_image, e.pointerId);
                }
                EndDrag("button " + e.button + " released");
                e.StopPropagation();
            }

            // Ends the drag: the flag first, so the capture-lost event that follows the release
            // cannot end it a second time. Logged with the view it ended at.
            private void EndDrag(string why)
            {
                if (!_dragging)
                {
                    return;
                }
                // The flag clears before anything else, so a second call from the capture-lost
                // event returns at the guard.
                _dragging = false;
                _pointer = -1;
                // The log reads _panning before it is reset, so the message names the kind of drag
                // that just ended.
                UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag ended (" + why + "), view " + _orbit);
                _panning = false;
                _dragButton = -1;
            }

            private float FrameHeightPx() { return _frame.contentRect.height; }

            private void OnWheel(WheelEvent e)
            {
                // Zoom follows the vertical wheel delta only.
                bool changed = _orbit.Wheel(e.delta.y);
                Changed(changed, "wheel " + e.delta.y.ToString("0.##", CultureInfo.InvariantCulture));
                // Keeps the wheel from also scrolling whatever lies beneath the viewport.
                e.StopPropagation();
            }

            private void OnResized(VisualElement frame)
            {
                Rect rect = frame.contentRect;
                float ppp = PixelsPerPoint();
                // The texture is sized in screen pixels, not UI points; a frame of 800x300 points
                // at 1.5 pixels per point gives a 1200x450 texture.
                int width = Mathf.RoundToInt(rect.width * ppp);
                int height = Mathf.RoundToInt(rect.height * ppp);
                // Below 16 pixels on either side no texture is made, which covers a frame that is
                // laid out at zero size on a hidden tab.
                if (width < 16 || height < 16)
                {
                    UiLog.Verbose("ModelViewportView: frame " + rect.width + "x" + rect.height + " UI px is too small (hidden tab?), no texture");
                    return;
                }
                UiLog.Verbose("ModelViewportView: frame " + rect.width.ToString("0", CultureInfo.InvariantCulture) + "x"
                              + rect.height.ToString("0", CultureInfo.InvariantCulture) + " UI px x "
                              + ppp.ToString("0.###", CultureInfo.InvariantCulture) + " = " + width + "x" + height + " screen px");
                // The texture is only reassigned when Resize reports a change, and the view is
                // redrawn after every accepted resize.
                if (_scene.Resize(width, height))
                {
                    _image.image = _scene.Texture;
                }
                Draw("resized");
            }

            // Screen pixels per UI point under the panel: 1 unless the panel scales with the
            // screen, then the height of its target texture (or the screen) over the reference
            // height, clamped.
            private static float PixelsPerPoint()
            {
                PanelSettings ps = UiKit.Settings;
                // Returning 1 covers a missing panel setting, a scale mode other than scaling with
                // the screen, and a reference height of zero or less, which would otherwise divide
                // by zero.
                if (ps == null || ps.scaleMode != PanelScaleMode.ScaleWithScreenSize || ps.referenceResolution.y <= 0)
                {
                    return 1f;
                }
                float height = ps.targetTexture != null ? ps.targetTexture.height : Screen.height;
                // With a 1080-pixel screen and a 720-point reference the ratio is 1.5; anything
                // outside 0.25 to 8 is clamped.
                return Mathf.Clamp(height / ps.referenceResolution.y, 0.25f, 8f);
            }

            private void Changed(bool changed, string why)
            {
                if (changed)
                {
                    Draw(why);
                }
                else
                {
                    UiLog.Verbose("ModelViewportView: " + why + " - view unchanged (" + _orbit + ")");
                }
            }

            private void Draw(string why)
            {
                bool rendered = _scene.Render(_orbit.Yaw, _orbit.Pitch, _orbit.Zoom,
                                              _orbit.PanX, _orbit.PanY, _orbit.PanZ);
                // Repaint is asked for even when the render fails, so the image shows whatever the
                // texture holds.
                _image.MarkDirtyRepaint();
                // A null reason marks a drag redraw; these are not logged, so per-move redraws
                // stay out of the log.
                if (why != null)
                {
                    UiLog.Verbose("ModelViewportView: drawn after " + why + " (" + _orbit + ")" + (rendered ? "" : " - scene did not render"));
                }
            }

            private void Teardown()
            {
                // The image drops its texture before the scene disposes it, so nothing is left
                // pointing at the freed texture.
                _image.image = null;
                _scene.Dispose();
                UiLog.Verbose("ModelViewportView: viewport closed, 3D scene of '" + _modelId + "' disposed");
            }

            private static string P(Vector2 v) { return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", " + v.y.ToString("0", CultureInfo.InvariantCulture) + ")"; }
        }
    }
}
