/*
 * A borderless window holding one progress bar 400 wide, centred, whose text and fill
 * SetLoadingProgress updates.
 */
using System;

namespace Sollevia
{
    public class LoadingWindow : WidgetContainerWindow
    {
        ProgressBar progressBar = new ProgressBar("Loading...");

        public LoadingWindow()
        {
            drawWindowBorder = false;
            AddWidget(progressBar);
            progressBar.Width = 400;
            // The window is sized to the bar before it is centred, so the centring uses the final
            // size.
            InnerHeight = progressBar.Height;
            InnerWidth = progressBar.Width;
            CentreWindow();
        }

        public void SetLoadingProgress(string text, float progress)
        {
            progressBar.Text = text;
            progressBar.Progress = progress;
        }
    }
}
