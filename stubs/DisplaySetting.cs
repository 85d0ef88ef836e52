// Replacement for the imaging SDK's display setting (namespace Zeiss.Micro.Metadata): per
// channel, the black and white points as fractions of the pixel type's range, read from the
// document's metadata XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Zeiss.Micro.Metadata
{
    public enum ChannelColorModes
    {
        UseColorPalette
    }

    public class ChannelDisplaySetting
    {
        public bool IsSelected { get; set; }
        public ChannelColorModes ColorMode { get; set; }
        public double Low { get; set; }
        public double High { get; set; } = 1;
    }

    public class DisplaySetting
    {
        public List<ChannelDisplaySetting> Channels { get; private set; } = new List<ChannelDisplaySetting>();

        public DisplaySetting Clone()
        {
            var copy = new DisplaySetting();
            copy.Channels = Channels.Select(c => new ChannelDisplaySetting
            {
                IsSelected = c.IsSelected,
                ColorMode = c.ColorMode,
                Low = c.Low,
                High = c.High
            }).ToList();
            return copy;
        }

        /// <summary>
        /// Maps every channel's full range, so rendering gives the raw values.
        /// </summary>
        public void ResetDataMapping()
        {
            foreach (ChannelDisplaySetting channel in Channels)
            {
                channel.Low = 0;
                channel.High = 1;
            }
        }

        /// <summary>
        /// Reads ImageDocument/Metadata/DisplaySetting/Channels/Channel; every channel up to
        /// channelCount that has no Low and High gets 0 and 1.
        /// </summary>
        internal static DisplaySetting FromXml(string xml, int channelCount)
        {
            var setting = new DisplaySetting();
            if (xml != "")
            {
                var document = new XmlDocument();
                document.LoadXml(xml);
                foreach (XmlNode node in document.SelectNodes("ImageDocument/Metadata/DisplaySetting/Channels/Channel"))
                {
                    var channel = new ChannelDisplaySetting();
                    XmlNode low = node.SelectSingleNode("Low");
                    XmlNode high = node.SelectSingleNode("High");
                    if (low != null && high != null)
                    {
                        channel.Low = double.Parse(low.InnerText, CultureInfo.InvariantCulture);
                        channel.High = double.Parse(high.InnerText, CultureInfo.InvariantCulture);
                    }
                    setting.Channels.Add(channel);
                }
            }
            while (setting.Channels.Count < channelCount)
            {
                setting.Channels.Add(new ChannelDisplaySetting());
            }
            return setting;
        }
    }
}
