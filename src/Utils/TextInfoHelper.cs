/*
 * Stores the text watermark settings together with the output path, permission codes and passwords
 * as one JSON file. GetFill reads that file back and CloneWatermark turns it into a view model.
 * DeleteInfo removes the file. All three work on the same path, Info.TextInfoPath.
 */
using System;
using System.IO;
using System.Text.Json;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;

namespace WatermarkDesktop.Utils
{
    public class TextInfoHelper
    {
        /// <summary>
        /// Save text info
        /// </summary>
        public static void Save(string path, TextWatermarkViewModel vm, int[] permissions, string? userpassword, string? ownerpassword)
        {
            var textInfo = new TTextInfo()
            {
                Path = path,
                Permission = permissions,
                UserPassword = userpassword,
                OwnerPassword = ownerpassword,
            };

            // The view model copies its own settings into textInfo before serialization, so the
            // JSON holds both the file options and the watermark.
            vm.ConvertAll(textInfo);

            var json = JsonSerializer.Serialize(textInfo);

            // Each save replaces the earlier file, so only the most recent settings are kept.
            File.WriteAllText(Info.TextInfoPath, json);
        }

        /// <summary>
        /// Retrieve last save info
        /// </summary>
        public static TTextInfo? GetFill()
        {
            if (!File.Exists(Info.TextInfoPath))
                return null;

            var json = File.ReadAllText(Info.TextInfoPath);

            // Only parsing is guarded: malformed JSON gives null, just as a missing file does.
            try
            {
                var data = JsonSerializer.Deserialize<TTextInfo>(json);
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delete filled info
        /// </summary>
        public static void DeleteInfo()
        {
            if (File.Exists(Info.TextInfoPath))
                File.Delete(Info.TextInfoPath);
        }

        /// <summary>
        /// Clone watermark
        /// </summary>
        public static TextWatermarkViewModel CloneWatermark(TTextInfo? info, TextWatermarkViewModel vm)
        {
            // With no saved info, the caller's view model is returned unchanged.
            if (info == null)
                return vm;

            // A new view model is filled from the saved info, and the one passed in is not
            // modified.
            var newvm = new TextWatermarkViewModel();

            info.ConvertTo(newvm);

            vm = newvm;

            return vm;
        }
    }
}
