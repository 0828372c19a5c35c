/*
 * Carries one ImageConversionOptions value as event data, fixed by the constructor and read-only
 * afterward.
 */
using System;

namespace Selmelia.Views
{
    public class ImageConversionOptionsEventArgs : EventArgs
    {
        public ImageConversionOptions Options { get; }
        public ImageConversionOptionsEventArgs(ImageConversionOptions options)
        {
            Options = options;
        }
    }
}
