/*
 * Stateless extension helpers: XML round-tripping through XmlSerializer, a CRC-16 over UTF-8
 * bytes, read and write permission checks on VideoOS.Platform items, and conversion of a GDI+
 * image into a frozen WPF image source. CRC takes its bytes from ToByteArray, so both agree on
 * UTF-8.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using VideoOS.Platform;
using VideoOS.Platform.Util;

namespace CalroVan.Extension
{
    public static class MyExtensions
    {
        /// <summary>
        /// Deserializes an XML string; null when the string is empty or not valid XML for T.
        /// </summary>
        public static T FromXML<T>(this string xml) where T : class
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            try
            {
                using (StringReader reader = new StringReader(xml))
                {
                    // Any failure, such as malformed XML or a root element that does not match T,
                    // lands in the catch, so callers cannot tell bad input from empty input.
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string ToXML(this object obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The serializer is built from the runtime type rather than the declared one, so a
                // derived object is written with its own members; a null obj throws at GetType.
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// CRC16 (CCITT: polynomial 0x1021, initial value 0xFFFF) of the UTF-8 text.
        /// </summary>
        public static ushort CRC(this string text)
        {
            // An empty string never enters the loop, so its CRC is the initial value 0xFFFF.
            ushort crc = 0xFFFF;
            foreach (byte b in text.ToByteArray())
            {
                // Each byte is XORed into the high eight bits; for "A" (0x41) this gives 0xFFFF ^
                // 0x4100 = 0xBEFF. The eight shifts that follow fold in 0x1021 whenever a set top
                // bit is shifted out.
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        public static byte[] ToByteArray(this string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The current user may read the item.
        /// </summary>
        public static bool IsAccessPermitted(this Item item)
        {
            return SecurityAccess.CheckPermission(item, KSDefinition.PERMISSION_READ_ACCESS);
        }

        /// <summary>
        /// The current user may send commands to the item.
        /// </summary>
        public static bool AreCommandsPermitted(this Item item)
        {
            return SecurityAccess.CheckPermission(item, KSDefinition.PERMISSION_WRITE_ACCESS);
        }

        public static ImageSource ToSource(this Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // PNG keeps the alpha channel, so transparent areas stay transparent in WPF.
                image.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes EndInit read the whole stream at once, so the bitmap stays valid
                // after the using block disposes the MemoryStream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // A frozen bitmap can be used from threads other than the one that created it.
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
