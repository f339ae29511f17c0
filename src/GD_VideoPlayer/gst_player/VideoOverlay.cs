/*
 * Builds a per-frame SVG overlay of flight telemetry for video frames, using the Svg library. The
 * constructor creates one SvgDocument holding a single SvgGroup, and the frame size fields set the
 * document's size and viewBox. Each GetSvgOverlayData call clears the group, redraws whichever
 * parts the flags ask for from the OverlayState, and serialises the document to a UTF-8 string.
 * All geometry and font sizes come from frameWidth and frameHeight, so the resolution should be
 * set before rendering; at the initial 0×0 everything collapses onto the origin. The blink field
 * flips on every render, so edge warnings flash on alternate frames.
 */
using GDVideoUtilities;
using System;
using System.Text;
using System.Drawing;
using System.IO;
using Svg;

namespace GD_VideoPlayer.gst_player
{
    internal class VideoOverlay
    {
        /// <summary>
        /// Side length in pixels of the square drawn around a tracked target.
        /// </summary>
        const int TRACKER_ICON_SIZE = 64;
        private const int STROKE_WIDTH = 2;
        private SvgDocument svgDocument;
        /// <summary>
        /// Parent of every drawn element; it is emptied at the start of each render, so elements
        /// never build up across frames.
        /// </summary>
        private SvgGroup svgGroup;

        private int frameWidth;
        /// <summary>
        /// Each setter call rewrites the size and viewBox at once, so setting both properties does
        /// that work twice; SetOverlayResolution sets both and updates only once.
        /// </summary>
        public int FrameWidth { get { return frameWidth; } set { frameWidth = value; UpdateOverlayResolution(); } }
        private int frameHeight;
        public int FrameHeight { get { return frameHeight; } set { frameHeight = value; UpdateOverlayResolution(); } }

        /// <summary>
        /// Flipped on every RenderOverlay call; DrawHorizontalNeedle uses it to show its red
        /// warning only on alternate frames.
        /// </summary>
        private bool blink = false;
        public VideoOverlay()
        {
            // The field is always null at this point in a constructor, so the document and group
            // are always created here, at size 0×0 because no resolution has been set yet.
            if (svgDocument == null)
            {
                svgDocument = new SvgDocument();
                svgDocument.Width = frameWidth;
                svgDocument.Height = frameHeight;
                svgDocument.ViewBox = new SvgViewBox(0f, 0f, frameWidth, frameHeight);

                svgGroup = new SvgGroup();
                // The group is attached to the document once, and all later drawing goes into it,
                // so Write serialises whatever the last render left there.
                svgDocument.Children.Add(svgGroup);
            }
        }

        public void SetOverlayResolution(int width, int height)
        {
            frameWidth = width;
            frameHeight = height;
            UpdateOverlayResolution();
        }

        private void UpdateOverlayResolution()
        {
            // Guards calls made before the document exists; after construction it is never null.
            if (svgDocument == null) return;

            svgDocument.Width = frameWidth;
            svgDocument.Height = frameHeight;
            svgDocument.ViewBox = new SvgViewBox(0f, 0f, frameWidth, frameHeight);
        }

        public string GetSvgOverlayData(OverlayState overlayState, bool drawHUD, bool drawData, bool drawNeedle)
        {
            // The group is rebuilt before serialising, so each call returns a fresh frame and also
            // toggles blink.
            RenderOverlay(overlayState, drawHUD, drawData, drawNeedle);

            string svgData = "";
            using (MemoryStream ms = new MemoryStream())
            {
                svgDocument.Write(ms, true);
                // GetBuffer returns the whole internal buffer, which can be longer than the
                // written data, so decoding is cut to ms.Length to avoid trailing zero bytes.
                svgData = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            }
            
            return svgData;
        }

        private void RenderOverlay(OverlayState overlayState, bool drawHudFlag, bool drawDataFlag, bool drawNeedleFlag)
        {
            // svgGroup is set in the constructor, so this check only matters if construction did
            // not finish.
            if (svgGroup != null)
            {
                blink = !blink;
                // Clearing first keeps only this frame's elements; without it, every call would
                // stack new shapes over the old ones.
                svgGroup.Children.Clear();
                // Text size scales with frame height, for example 1080 / 24 = 45 px. The line
                // spacing uses the same value, so text rows touch without overlapping.
                int fontSize = frameHeight / 24;
                int lineHeight = (frameHeight / 24);
                // A zero fov turns off both needles and the FOV text line, whatever the flags say.
                if (overlayState.fov != 0f && drawNeedleFlag)
                {
                    // Draw needles using SVG
                    DrawHorizontalNeedle(overlayState.roll);
                    DrawVerticalNeedle(overlayState.pitch);
                }
                // Shapes are painted in the order they are added, so elements drawn later lie on
                // top of earlier ones.
                if (drawHudFlag)
                {
                    DrawHorizonOverlay(overlayState.uavRoll, overlayState.uavPitch, overlayState.uavYaw, Color.White);
                    DrawAltimeter(overlayState.uavAlt, fontSize, Color.White);
                    DrawSpeedIndicator(overlayState.uavAirspeed, fontSize, Color.White);
                }
                if (drawDataFlag)
                {
                    DrawCrosshair();
                    DrawTrackerRectangle(overlayState.trackerX, overlayState.trackerY);
                    
                    // SVG text y is the baseline. Adding lineHeight before the first line puts its
                    // baseline one line down, so the glyphs are not cut off at the top edge.
                    int textLineY = 0;
                    int textLineX = 30;
                    // Replace(",", ".") keeps a decimal point under cultures whose number format
                    // uses a comma.
                    DrawTextLine("LAT:" + overlayState.uavLat.ToString("0.00000").Replace(",", ".") ,textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("LON:" + overlayState.uavLon.ToString("0.00000").Replace(",", "."), textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("ALT:" + overlayState.uavAlt.ToString("0.0").Replace(",", ".") + " m", textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("BAT: " + overlayState.uavBatVoltage.ToString("0.00").Replace(",", ".") + " V", textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("BAT: " + overlayState.uavBatRemaining.ToString("0").Replace(",", ".") + " %", textLineX, textLineY += lineHeight, fontSize);

                    // Each column restarts at the top. The columns start at x = 30 and at 25%, 55%
                    // and 80% of the width, for example 480, 1056 and 1536 px on a 1920 px frame.
                    textLineY = 0;
                    textLineX = (int)(frameWidth * 0.25f);
                    DrawTextLine("ASPD: " + overlayState.uavAirspeed.ToString("0.00").Replace(",", ".") + " m/s", textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("DIST: " + overlayState.uavDistanceToHome.ToString("0").Replace(",", ".") + " m", textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("HEAD: " + overlayState.uavYaw.ToString("0.0").Replace(",", "."), textLineX, textLineY += lineHeight, fontSize);

                    textLineY = 0;
                    textLineX = (int)(frameWidth * 0.55f);
                    DrawTextLine("LAT:" + overlayState.targetLat.ToString("0.00000").Replace(",", "."), textLineX, textLineY += lineHeight, fontSize);
                    DrawTextLine("LON:" + overlayState.targetLon.ToString("0.00000").Replace(",", "."), textLineX, textLineY += lineHeight, fontSize);

                    textLineY = 0;
                    textLineX = (int)(frameWidth * 0.8f);
                    // In this column a row appears only when its condition holds, so skipped rows
                    // make the ones below move up.
                    if (overlayState.fov != 0f) DrawTextLine("FOV:" + overlayState.fov.ToString("0.0").Replace(",", "."), textLineX, textLineY += lineHeight, fontSize);
                    if (overlayState.cameraMode != null) DrawTextLine(overlayState.cameraMode.ToUpper(), textLineX, textLineY += lineHeight, fontSize);
                    if (overlayState.recording) DrawTextLine("REC", textLineX, textLineY += lineHeight, fontSize, Color.Red);
                }
            }
        }

        /// <summary>
        /// White text, or textColor if given, with a 1 px black outline so it stays readable over
        /// bright or dark video.
        /// </summary>
        private void DrawTextLine(string textLine, int X, int Y, int fontSize, Color? textColor = null)
        {
            SvgText svgText = new SvgText(textLine);
            svgText.Stroke = new SvgColourServer(Color.Black);
            svgText.Fill = new SvgColourServer(textColor.HasValue ? textColor.Value : Color.White);
            svgText.FontSize = fontSize;
            svgText.FontWeight = SvgFontWeight.Bold;
            svgText.FontFamily = "Consolas";
            svgText.StrokeWidth = 1;
            svgText.X.Add(X);
            svgText.Y.Add(Y);
            svgGroup.Children.Add(svgText);
        }

        /// <summary>
        /// Draws two line segments that form the horizon. Pitch moves them vertically and roll
        /// rotates them. The middle 120 px (±60 from the pivot) is left open for the crosshair.
        /// </summary>
        private void DrawHorizonOverlay(float roll, float pitch, float yaw, Color? color = null)
        {
            int gaugeWidth = frameWidth / 6;
            int gaugeHeight = frameHeight / 8;
            // Pitch from −45 to 45 is passed to Helpers.map with an output range of ±gaugeHeight,
            // for example ±135 px on a 1080 px frame. That offset moves the pivot down from the
            // centre.
            float pitch2px = Helpers.map(pitch, -45, 45, -gaugeHeight, gaugeHeight);
            int xPivot = frameWidth / 2;
            int yPivot = (frameHeight / 2) + (int)pitch2px;
            // Each end point is rotated by −roll about the pivot. The outer ends are gaugeWidth
            // from the pivot, for example 320 px on a 1920 px frame, and the inner ends are 60 px
            // from it.
            Point p1 = Helpers.RotatePoint(new Point(xPivot - gaugeWidth, yPivot), new Point(xPivot, yPivot), -roll);
            Point p2 = Helpers.RotatePoint(new Point(xPivot - 60, yPivot), new Point(xPivot, yPivot), -roll);
            Point p3 = Helpers.RotatePoint(new Point(xPivot + 60, yPivot), new Point(xPivot, yPivot), -roll);
            Point p4 = Helpers.RotatePoint(new Point(xPivot + gaugeWidth, yPivot), new Point(xPivot, yPivot), -roll);
            SvgLine svgLine = new SvgLine()
            {
                StartX = p1.X,
                StartY = p1.Y,
                EndX = p2.X,
                EndY = p2.Y
            };
            svgLine.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine);
            SvgLine svgLine2 = new SvgLine()
            {
                StartX = p3.X,
                StartY = p3.Y,
                EndX = p4.X,
                EndY = p4.Y
            };
            svgLine2.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine2);
        }

        /// <summary>
        /// Draws a moving tape scale right of centre: a vertical bar with end caps, a fixed pointer
        /// at mid-height, the value as text, and ticks that slide so the current value sits at the
        /// pointer.
        /// </summary>
        private void DrawAltimeter(float value, int fontsize, Color? color = null)
        {
            int rectangleWidth = frameWidth / 4;
            // The half-height comes from frameWidth as well. At 1920 px wide the bar sits at x =
            // 960 + 480 = 1440 and spans 240 px above and below yCenter.
            int rectangleHeight = frameWidth / 8;
            int xCenter = frameWidth / 2;
            int yCenter = frameHeight / 2;
            SvgLine svgLine = new SvgLine()
            {
                StartX = xCenter + rectangleWidth,
                StartY = yCenter - rectangleHeight,
                EndX = xCenter + rectangleWidth,
                EndY = yCenter + rectangleHeight
            };
            svgLine.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine);
            SvgLine svgLine2 = new SvgLine()
            {
                StartX = xCenter + rectangleWidth,
                StartY = yCenter - rectangleHeight,
                EndX = xCenter + rectangleWidth + 50,
                EndY = yCenter - rectangleHeight
            };
            svgLine2.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine2);
            SvgLine svgLine3 = new SvgLine()
            {
                StartX = xCenter + rectangleWidth,
                StartY = yCenter + rectangleHeight,
                EndX = xCenter + rectangleWidth + 50,
                EndY = yCenter + rectangleHeight
            };
            svgLine3.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine3.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine3.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine3);
            // This pointer reaches 10 px left of the bar and 70 px right of it, along yCenter; the
            // value text is printed past its end.
            SvgLine svgLine4 = new SvgLine()
            {
                StartX = xCenter + rectangleWidth - 10,
                StartY = yCenter,
                EndX = xCenter + rectangleWidth + 70,
                EndY = yCenter
            };
            svgLine4.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine4.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine4.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgLine4);

            DrawTextLine(value.ToString("0.00").Replace(",", "."), xCenter + rectangleWidth + 100, yCenter + 10, fontsize, Color.White);

            // The 21 ticks cover 2·rectangleHeight, so on a 1920 px wide frame pxPerLine = 480 /
            // 21 ≈ 22.86 px per unit.
            float totalLines = 21;
            float pxPerLine = (((2 * rectangleHeight) / totalLines));
            // With this offset the tick y works out to yCenter − pxPerLine·(i − value), because
            // pxPerLine·10.5 equals rectangleHeight. So the tick for the current value lies on the
            // pointer, and higher values lie above it.
            float indicatorCurrentPosition = (value - totalLines * 0.5f);
            float upperY = yCenter - rectangleHeight;

            float x0 = xCenter + rectangleWidth;
            // For value = 100 the loop runs from (int)89.5 + 1 = 90 to 110, which is 21 ticks. The
            // lower bound is truncated toward zero by the int cast.
            for (long i = (int)(value - totalLines / 2) + 1; i <= (value + totalLines / 2); i++)
            {
                // Every multiple of 5 gets a 40 px tick and a label; other ticks are 20 px. C# %
                // gives 0 for negative multiples too, so −5 and −10 are labelled.
                if ((i % 5) == 0)
                {
                    SvgLine svgLine5 = new SvgLine()
                    {
                        StartX = x0,
                        StartY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2,
                        EndX = x0 + 40,
                        EndY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2
                    };
                    svgLine5.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.StrokeWidth = 1;
                    svgGroup.Children.Add(svgLine5);
                    // The label uses a fixed 22 px font and is right-aligned to 5 characters. It
                    // is moved down 5 px so it sits about centred on its tick.
                    DrawTextLine(String.Format("{0,5}", i), (int)x0 + 50, (int)(upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2) + 5, 22, Color.White);
                }
                else
                {
                    SvgLine svgLine5 = new SvgLine()
                    {
                        StartX = x0,
                        StartY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2,
                        EndX = x0 + 20,
                        EndY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2
                    };
                    svgLine5.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.StrokeWidth = 1;
                    svgGroup.Children.Add(svgLine5);
                }
            }
        }

        /// <summary>
        /// Mirror of DrawAltimeter on the left of centre: ticks, pointer and labels extend
        /// leftwards from x = xCenter − rectangleWidth, and the value text is placed 150 px left of
        /// the bar.
        /// </summary>
        private void DrawSpeedIndicator(float value, int fontsize, Color? color = null)
        {
            int rectangleWidth = frameWidth / 4;
            int rectangleHeight = frameWidth / 8;
            int xCenter = frameWidth / 2;
            int yCenter = frameHeight / 2;
            SvgLine svgLine = new SvgLine()
            {
                StartX = xCenter - rectangleWidth,
                StartY = yCenter - rectangleHeight,
                EndX = xCenter - rectangleWidth,
                EndY = yCenter + rectangleHeight
            };
            svgLine.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine);
            SvgLine svgLine2 = new SvgLine()
            {
                StartX = xCenter - rectangleWidth,
                StartY = yCenter - rectangleHeight,
                EndX = xCenter - rectangleWidth - 50,
                EndY = yCenter - rectangleHeight
            };
            svgLine2.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine2.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine2);
            SvgLine svgLine3 = new SvgLine()
            {
                StartX = xCenter - rectangleWidth,
                StartY = yCenter + rectangleHeight,
                EndX = xCenter - rectangleWidth - 50,
                EndY = yCenter + rectangleHeight
            };
            svgLine3.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine3.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine3.StrokeWidth = 3;
            svgGroup.Children.Add(svgLine3);
            SvgLine svgLine4 = new SvgLine()
            {
                StartX = xCenter - rectangleWidth + 10,
                StartY = yCenter,
                EndX = xCenter - rectangleWidth - 70,
                EndY = yCenter
            };
            svgLine4.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine4.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine4.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgLine4);

            DrawTextLine(value.ToString("0.0").Replace(",", "."), xCenter - rectangleWidth - 150, yCenter + 10, fontsize, Color.White);

            // With 16 ticks, pxPerLine = 2·rectangleHeight / 16, and the offset value − 8 again
            // puts the tick for the current value at yCenter.
            float totalLines = 16;
            float pxPerLine = (((2 * rectangleHeight) / totalLines));
            float indicatorCurrentPosition = (value - totalLines * 0.5f);
            float upperY = yCenter - rectangleHeight;

            float x0 = xCenter - rectangleWidth;

            // Both bounds are cast to long. For value = 30 the loop runs from 23 to 38; ticks 25,
            // 30 and 35 get labels.
            for (long i = (long)(value - totalLines / 2) + 1; i <= (long)(value + totalLines / 2); i++)
            {
                if ((i % 5) == 0)
                {
                    SvgLine svgLine5 = new SvgLine()
                    {
                        StartX = x0,
                        StartY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2,
                        EndX = x0 - 40,
                        EndY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2
                    };
                    svgLine5.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.StrokeWidth = 1;
                    svgGroup.Children.Add(svgLine5);
                    // The label starts 70 px left of the bar so that its 5-character right-aligned
                    // text ends near the long tick.
                    DrawTextLine(String.Format("{0,5}", i), (int)x0 - 70, (int)(upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2) + 5, 22, Color.White);
                }
                else
                {
                    SvgLine svgLine5 = new SvgLine()
                    {
                        StartX = x0,
                        StartY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2,
                        EndX = x0 - 20,
                        EndY = upperY - (pxPerLine * (i - indicatorCurrentPosition)) + rectangleHeight * 2
                    };
                    svgLine5.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
                    svgLine5.StrokeWidth = 1;
                    svgGroup.Children.Add(svgLine5);
                }
            }
        }

        /// <summary>
        /// Two 64 px lines, each 32 px either side of the frame centre, crossing at the centre;
        /// called with no colour, so both are white.
        /// </summary>
        private void DrawCrosshair(Color? color = null)
        {
            int size = 32;
            int xCenter = frameWidth / 2;
            int yCenter = frameHeight / 2;

            SvgLine svgLine = new SvgLine()
            {
                StartX = xCenter,
                StartY = yCenter - size,
                EndX = xCenter,
                EndY = yCenter + size
            };
            svgLine.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgLine);

            SvgLine svgLine2 = new SvgLine()
            {
                StartX = xCenter - size,
                StartY = yCenter,
                EndX = xCenter + size,
                EndY = yCenter
            };
            svgLine2.Fill = new SvgColourServer(Color.White);
            svgLine2.Stroke = new SvgColourServer(Color.White);
            svgLine2.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgLine2);
        }

        private void DrawTrackerRectangle(int x, int y)
        {
            // A tracker position of (0, 0) is treated as no target, so nothing is drawn.
            if (x == 0 && y == 0)
            {
                return;
            }
            int rectangleSize = 32;

            // The box is centred on (x, y): rectangleSize is half of TRACKER_ICON_SIZE, the fixed
            // 64 px width and height.
            SvgRectangle svgRectangle = new SvgRectangle()
            {
                X = x - rectangleSize,
                Y = y - rectangleSize,
                Width = TRACKER_ICON_SIZE,
                Height = TRACKER_ICON_SIZE
            };
            svgRectangle.Fill = new SvgColourServer(System.Drawing.Color.Transparent);
            svgRectangle.Stroke = new SvgColourServer(System.Drawing.Color.Yellow);
            svgRectangle.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgRectangle);
        }

        /// <summary>
        /// Draws a thin vertical bar at the left edge with a centre mark, and a filled dot whose
        /// height shows needlePosition. RenderOverlay passes pitch here.
        /// </summary>
        private void DrawVerticalNeedle(float needlePosition, int minMapY = -50, int maxMapY = 50, Color? color = null)
        {
            // The bar is about 1% of the width and half the height, because the values are halved
            // and then doubled below. At 1920×1080: rectangleWidth = round(9.6) = 10 and
            // rectangleHeight = 270, so the bar is 20 px wide and spans y 270 to 810.
            int rectangleWidth = (int)Math.Round(frameWidth * 0.01f * 0.5f);
            int rectangleHeight = (int)Math.Round(frameHeight * 0.5f * 0.5f);

            int xLeft = 1;
            int yCenter = frameHeight / 2;

            SvgRectangle svgRectangle = new SvgRectangle()
            {
                X = xLeft,
                Y = yCenter - rectangleHeight,
                Width = rectangleWidth * 2,
                Height = rectangleHeight * 2
            };
            svgRectangle.Fill = new SvgColourServer(System.Drawing.Color.Transparent);
            svgRectangle.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgRectangle.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgRectangle);

            SvgLine svgLine = new SvgLine()
            {
                StartX = xLeft,
                StartY = yCenter,
                EndX = xLeft + 2 * rectangleWidth,
                EndY = yCenter
            };
            svgLine.Fill = new SvgColourServer(System.Drawing.Color.Transparent);
            svgLine.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgLine.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgLine);

            // The value is clamped to minMapY..maxMapY first, so Helpers.map is only given values
            // inside its input range. The output range is the bar's top to bottom.
            if (needlePosition > maxMapY) needlePosition = maxMapY;
            if (needlePosition < minMapY) needlePosition = minMapY;
            int needleY = (int)Helpers.map(needlePosition, minMapY, maxMapY, yCenter - rectangleHeight, yCenter + rectangleHeight);

            // The dot's radius is half the bar's width, centred in it, so the dot fills the bar
            // across.
            SvgCircle svgCircle = new SvgCircle()
            {
                CenterX = xLeft + rectangleWidth,
                CenterY = needleY,
                Radius = rectangleWidth
            };
            svgCircle.Fill = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgCircle.Stroke = new SvgColourServer(color.HasValue ? color.Value : Color.White);
            svgGroup.Children.Add(svgCircle);
        }

        /// <summary>
        /// Draws a wide bar along the bottom edge with a dot showing needlePosition across it.
        /// RenderOverlay passes roll here. The bar flashes red when the value nears either end.
        /// </summary>
        private void DrawHorizontalNeedle(float needlePosition, int minMapX = -180, int maxMapX = 180, Color? color = null)
        {
            bool edge = false;
            // A single 360° step brings values such as 200 to −160 or −270 to 90. Values further
            // out stay out of range and are clamped below.
            if (needlePosition > 180)
            {
                needlePosition -= 360;
            }
            if (needlePosition < -180)
            {
                needlePosition += 360;
            }
            // Edge means past 80% of either limit: beyond ±144 with the default ±180.
            if (needlePosition > maxMapX * 0.8 || needlePosition < minMapX * 0.8)
            {
                edge = true;
            }
            Color rectangleColor = color.HasValue ? color.Value : Color.White;
            // The red warning applies only when no colour is passed, and only on frames where
            // blink is true, which makes it flash.
            if (!color.HasValue && edge && blink)
            {
                rectangleColor = Color.Red;
            }
            // The bar spans half the width and is about 1.5% of the height. At 1920×1080:
            // half-width 480 (x 480 to 1440) and half-height round(8.1) = 8, so 16 px tall.
            int rectangleWidth = (int)Math.Round(frameWidth * 0.5f * 0.5f);
            int rectangleHeight = (int)Math.Round(frameHeight * 0.015f * 0.5f);
            int xCenter = frameWidth / 2;
            // The −1 keeps the bar's bottom edge on the last pixel row: for 1080 px, yBottom =
            // 1080 − 1 − 16 = 1063, so the bar ends at 1079.
            int yBottom = frameHeight - 1 - rectangleHeight * 2;

            SvgRectangle svgRectangle = new SvgRectangle()
            {
                X = xCenter - rectangleWidth,
                Y = yBottom,
                Width = rectangleWidth * 2,
                Height = rectangleHeight * 2
            };
            svgRectangle.Fill = new SvgColourServer(System.Drawing.Color.Transparent);
            svgRectangle.Stroke = new SvgColourServer(rectangleColor);
            svgRectangle.StrokeWidth = STROKE_WIDTH;
            svgGroup.Children.Add(svgRectangle);

            // Clamped after the edge test, so values beyond the limits still count as edge and the
            // dot rests at the bar's end.
            if (needlePosition > maxMapX) needlePosition = maxMapX;
            if (needlePosition < minMapX) needlePosition = minMapX;
            int needleX = (int)Helpers.map(needlePosition, minMapX, maxMapX, xCenter - rectangleWidth, xCenter + rectangleWidth);

            SvgCircle svgCircle = new SvgCircle()
            {
                CenterX = needleX,
                CenterY = yBottom + rectangleHeight,
                Radius = rectangleHeight
            };
            svgCircle.Fill = new SvgColourServer(rectangleColor);
            svgCircle.Stroke = new SvgColourServer(rectangleColor);
            svgGroup.Children.Add(svgCircle);
        }
    }
}
