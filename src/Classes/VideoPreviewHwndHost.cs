/*
 * Embeds a native video preview window in a WPF layout. When WPF creates the host window,
 * BuildWindowCore builds the VideoPreview under the parent handle, using the stored skin and
 * effect paths, and returns its native handle. DestroyWindowCore or DisposeInstance disposes it.
 * Preview stays null until BuildWindowCore has run.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Peru;
using MovieStudio.Interop.VideoPreview;

namespace VideoConverter.Classes
{
    internal class VideoPreviewHwndHost : HwndHost
    {
        private VideoPreview m_videoPreview;

        private readonly Peru.Uri m_skinPathUri;
        private readonly Peru.Uri m_effectPathUri;

        public VideoPreviewHwndHost(Peru.Uri skinPathUri, Peru.Uri effectPathUri)
        {
            m_skinPathUri = skinPathUri;
            m_effectPathUri = effectPathUri;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            m_videoPreview = new VideoPreview(hwndParent.Handle, m_skinPathUri, m_effectPathUri);
            m_videoPreview.SetControlAlwaysVisible(true);
            m_videoPreview.SetControlsVisible(31);
            // The HandleRef pairs the handle with the preview object, which keeps the object
            // reachable while the handle is in use.
            return new HandleRef(m_videoPreview, m_videoPreview.NativeHandle);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (m_videoPreview != null)
                m_videoPreview.Dispose();
        }

        /// <summary>
        /// Lets callers dispose the preview without waiting for WPF to destroy the host window.
        /// </summary>
        public void DisposeInstance()
        {
            if (m_videoPreview != null)
                m_videoPreview.Dispose();
        }

        public VideoPreview Preview
        {
            get { return m_videoPreview; }
        }
    }
}
