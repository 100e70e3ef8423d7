/*
 * Lets the user drag a rectangle over the whole desktop and returns it in physical screen pixels.
 * The window covers the virtual screen. The drag outline is drawn in WPF window units taken from
 * mouse events. The returned rectangle is instead built from GetCursorPos readings at press and at
 * release. While the pointer moves, a magnifier shows a screen capture: a 44x44 patch around the
 * cursor before dragging, or the dragged area during a drag. Escape closes with DialogResult
 * false. A release over an area smaller than 5 units in either direction leaves the window open
 * for another try.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace StarCitizenOverlay
{
    public partial class RegionSelectWindow : Window
    {
        /// <summary>
        /// GetCursorPos fills the struct with the cursor position in screen pixels and returns
        /// false on failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out PuntoWin32 punto);

        /// <summary>
        /// Stays null until a valid release, and is reset to null on Escape. It is in physical
        /// pixels, the same space CopyFromScreen uses.
        /// </summary>
        public Drawing.Rectangle? AreaSelezionata { get; private set; }

        /// <summary>
        /// Drag start in window units, used only to draw SelectionRect.
        /// </summary>
        private Point _puntoIniziale;
        /// <summary>
        /// Drag start in screen pixels. If GetCursorPos fails on press, it keeps the previous
        /// value, which is (0,0) on the first press.
        /// </summary>
        private Drawing.Point _puntoInizialeFisico;
        /// <summary>
        /// True from press to release. It switches both the outline update and the magnifier's
        /// capture mode.
        /// </summary>
        private bool _trascinamento;

        public RegionSelectWindow()
        {
            InitializeComponent();

            // VirtualScreenLeft and VirtualScreenTop can be negative when a monitor sits left of
            // or above the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            MouseLeftButtonDown += OnMouseDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseUp;
            KeyDown += OnKeyDown;
            // Focus is taken on load so that KeyDown receives Escape without a prior click.
            Loaded += (_, _) => Focus();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                AreaSelezionata = null;
                MagnifierBorder.Visibility = Visibility.Collapsed;
                DialogResult = false;
                Close();
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _trascinamento = true;
            _puntoIniziale = e.GetPosition(this);
            if (GetCursorPos(out var p))
            {
                _puntoInizialeFisico = new Drawing.Point(p.X, p.Y);
            }
            SelectionRect.Visibility = Visibility.Visible;
            Canvas.SetLeft(SelectionRect, _puntoIniziale.X);
            Canvas.SetTop(SelectionRect, _puntoIniziale.Y);
            // A zero size keeps the previous selection from flashing before the first move.
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            // The magnifier updates on every move, so the user can aim before pressing.
            AggiornaLente(p);

            if (!_trascinamento) return;

            // Min and Abs let a drag go in any direction. Example: start (100,80), pointer
            // (40,120) gives x 40, y 80, w 60, h 40.
            double x = Math.Min(_puntoIniziale.X, p.X);
            double y = Math.Min(_puntoIniziale.Y, p.Y);
            double w = Math.Abs(p.X - _puntoIniziale.X);
            double h = Math.Abs(p.Y - _puntoIniziale.Y);

            Canvas.SetLeft(SelectionRect, x);
            Canvas.SetTop(SelectionRect, y);
            SelectionRect.Width = w;
            SelectionRect.Height = h;
        }

        private void AggiornaLente(Point posizioneFinestra)
        {
            try
            {
                if (!GetCursorPos(out var punto)) return;

                int captureX;
                int captureY;
                int captureW;
                int captureH;

                if (_trascinamento)
                {
                    captureX = Math.Min(_puntoInizialeFisico.X, punto.X);
                    captureY = Math.Min(_puntoInizialeFisico.Y, punto.Y);
                    // Max(1, ...) keeps the Bitmap size positive when the pointer is back on the
                    // start row or column.
                    captureW = Math.Max(1, Math.Abs(punto.X - _puntoInizialeFisico.X));
                    captureH = Math.Max(1, Math.Abs(punto.Y - _puntoInizialeFisico.Y));
                    CrosshairH.Visibility = Visibility.Collapsed;
                    CrosshairV.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Subtracting 22 centres the 44x44 capture on the cursor.
                    captureX = punto.X - 22;
                    captureY = punto.Y - 22;
                    captureW = 44;
                    captureH = 44;
                    CrosshairH.Visibility = Visibility.Visible;
                    CrosshairV.Visibility = Visibility.Visible;
                }

                using var bmp = new Drawing.Bitmap(captureW, captureH);
                using (var g = Drawing.Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(captureX, captureY, 0, 0, bmp.Size);
                }

                using var ms = new MemoryStream();
                // The GDI+ bitmap is encoded to PNG in memory and decoded as a WPF image. With
                // OnLoad, the stream is read fully at EndInit, so disposing it at the end of the
                // method is fine. Freeze makes the image immutable.
                bmp.Save(ms, Imaging.ImageFormat.Png);
                ms.Position = 0;

                var src = new BitmapImage();
                src.BeginInit();
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.StreamSource = ms;
                src.EndInit();
                src.Freeze();
                MagnifierImage.Source = src;

                // The lens sits 24 units below and right of the pointer and flips to the other
                // side when it would pass the window edge. Example: width 1920, lens 200 wide,
                // pointer X 1800 gives 2024 > 1920, so lx becomes 1800 - 24 - 200 = 1576.
                double lx = posizioneFinestra.X + 24;
                double ly = posizioneFinestra.Y + 24;
                if (lx + MagnifierBorder.Width > ActualWidth)
                {
                    lx = posizioneFinestra.X - 24 - MagnifierBorder.Width;
                }
                if (ly + MagnifierBorder.Height > ActualHeight)
                {
                    ly = posizioneFinestra.Y - 24 - MagnifierBorder.Height;
                }
                Canvas.SetLeft(MagnifierBorder, lx);
                Canvas.SetTop(MagnifierBorder, ly);
                MagnifierBorder.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _trascinamento = false;
            MagnifierBorder.Visibility = Visibility.Collapsed;
            double w = SelectionRect.Width;
            double h = SelectionRect.Height;

            // The threshold is checked on the drawn outline in window units, not in physical
            // pixels.
            if (w < 5 || h < 5)
            {
                SelectionRect.Visibility = Visibility.Collapsed;
                return;
            }

            if (!GetCursorPos(out var punto))
            {
                SelectionRect.Visibility = Visibility.Collapsed;
                return;
            }

            // The result is computed again from physical cursor readings rather than by converting
            // the window-unit outline.
            int x = Math.Min(_puntoInizialeFisico.X, punto.X);
            int y = Math.Min(_puntoInizialeFisico.Y, punto.Y);
            int ww = Math.Abs(punto.X - _puntoInizialeFisico.X);
            int hh = Math.Abs(punto.Y - _puntoInizialeFisico.Y);

            AreaSelezionata = new Drawing.Rectangle(x, y, ww, hh);
            DialogResult = true;
            Close();
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PuntoWin32
        {
            public int X;
            public int Y;
        }
    }
}
