namespace GalriMex.PowerPoint.VSTO.Integration;

using System;
using System.Net;
using System.IO;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using GalriMex.Office.Shared.Models;

public class PowerPointImageAutomationService
{
    public static bool InsertImageIntoTarget(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape targetShape, string imagePathOrUrl, DocumentTarget targetConfig)
    {
        if (slide == null || targetShape == null || string.IsNullOrEmpty(imagePathOrUrl)) return false;

        string localFilePath = null;
        try
        {
            // Only http and https sources are downloaded. Any other string is treated as a local
            // path.
            if (imagePathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var tempDir = Path.GetTempPath();
                // A fresh GUID name prevents clashes between calls. The ".png" extension is fixed
                // whatever the downloaded format is.
                localFilePath = Path.Combine(tempDir, string.Format("cyrezo-img-{0:N}.png", Guid.NewGuid()));
                using (var client = new WebClient())
                {
                    client.DownloadFile(imagePathOrUrl, localFilePath);
                }
            }
            else
            {
                if (File.Exists(imagePathOrUrl))
                {
                    localFilePath = imagePathOrUrl;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine($"[GalriMex PowerPoint] Image file not found: {imagePathOrUrl}");
                    return false;
                }
            }

            // The bounds are captured before AddPicture so the picture can take the placeholder's
            // box, which is deleted afterwards.
            float left = targetShape.Left;
            float top = targetShape.Top;
            float width = targetShape.Width;
            float height = targetShape.Height;

            // A picture contained with its aspect ratio is added at its own size (-1), so that its
            // proportions are known when it is scaled into the box below.
            bool contain = targetConfig != null && targetConfig.PreserveAspectRatio && targetConfig.Fit == "contain";
            var newPicShape = slide.Shapes.AddPicture(
                FileName: localFilePath,
                LinkToFile: MsoTriState.msoFalse,
                SaveWithDocument: MsoTriState.msoTrue,
                Left: left,
                Top: top,
                Width: contain ? -1 : width,
                Height: contain ? -1 : height
            );

            if (targetConfig != null && targetConfig.PreserveAspectRatio)
            {
                newPicShape.LockAspectRatio = MsoTriState.msoTrue;
                // Resize according to the fit directive
                if (targetConfig.Fit == "contain")
                {
                    // Re-apply aspect ratio scaled inside bounding box
                    float origW = newPicShape.Width;
                    float origH = newPicShape.Height;
                    // The picture was added at its own size, so origW and origH carry its
                    // proportions.
                    float ratio = Math.Min(width / origW, height / origH);
                    newPicShape.Width = origW * ratio;
                    newPicShape.Height = origH * ratio;
                    newPicShape.Left = left + (width - newPicShape.Width) / 2;
                    newPicShape.Top = top + (height - newPicShape.Height) / 2;
                }
            }

            // Delete the placeholder shape
            targetShape.Delete();
            return true;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("[GalriMex PowerPoint] InsertImageIntoTarget failed: " + ex);
            return false;
        }
        finally
        {
            // Only a downloaded file is deleted, so a local source image given by the caller is
            // never removed.
            if (!string.IsNullOrEmpty(localFilePath) && localFilePath != imagePathOrUrl)
            {
                try { File.Delete(localFilePath); } catch { /* handled */ }
            }
        }
    }
}
