/*
 * Groups the application's category and upload enums and translates an interop media-format
 * subtype into a Category through a single switch.
 */
using System;

namespace VideoConverter.Enumerations
{
    public static class Categories
    {
        /// <summary>
        /// Has one value for each subtype case in the switch below, and DVD and Blu-ray share a
        /// single value.
        /// </summary>
        public enum Category
        {
            msb_None,
            msb_Convert,
            msb_AudioConvert,
            msb_DVD_BluRay,
            msb_Devices,
            msb_Upload,
            msb_Gaming
        }

        /// <summary>
        /// Chooses between converting only and converting followed by an upload to one of two
        /// online services.
        /// </summary>
        public enum UploadType
        {
            msb_only_convert,
            msb_upload_YouTube,
            msb_upload_Dailymotion
        }

        /// <summary>
        /// Maps each listed subtype to its category, and both DVD and BLU_RAY give msb_DVD_BluRay.
        /// Any other value throws an ArgumentOutOfRangeException that carries the value, so a new
        /// interop subtype needs a case here before it can be used.
        /// </summary>
        public static Category GetCategoryFromMovieStudioCategory(MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum type)
        {
            switch (type)
            {
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_NONE:
                    return Category.msb_None;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_CONVERT:
                    return Category.msb_Convert;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_ONLINE_UPLOAD:
                    return Category.msb_Upload;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DVD:
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_BLU_RAY:
                    return Category.msb_DVD_BluRay;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_DEVICE:
                    return Category.msb_Devices;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_AUDIO_CONVERT:
                    return Category.msb_AudioConvert;
                case MovieStudio.Interop.Profile.MediaFormat.MediaFormatSubTypeEnum.SUBTYPE_MEDIA_FORMAT_GAMING:
                    return Category.msb_Gaming;
                default:
			        throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
