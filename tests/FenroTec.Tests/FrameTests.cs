using System;
using System.Text;
using FenroTec.common;
using Xunit;

namespace FenroTec.Tests
{
    /// <summary>
    /// Builds text frames as the instrument and ComVBP.SendCommandAsync lay them out: fields
    /// written at their columns over spaces, then the CRC as four hex digits and CR.
    /// </summary>
    internal static class Frames
    {
        public static string Build(string command, int length, params (int Column, string Text)[] fields)
        {
            var text = new StringBuilder(command.PadRight(length - 5));
            foreach (var field in fields)
            {
                text.Remove(field.Column, field.Text.Length).Insert(field.Column, field.Text);
            }
            return Close(text.ToString());
        }

        public static string Close(string content, string crcFormat = "x4")
        {
            return content + CRC.Calcul(content, content.Length).ToString(crcFormat) + "\r";
        }
    }

    public class FrameTests
    {
        [Fact]
        public void Crc_IsCcittFalse()
        {
            Assert.Equal(0x29B1, CRC.Calcul("123456789", 9));
            Assert.Equal(0x29B1, CRC.Calcul(new StringBuilder("123456789ABC"), 9));
        }

        [Fact]
        public void IsFrameValid_AcceptsASentFrame_InEitherCase()
        {
            string lower = Frames.Close("NSE VB-0042");
            string upper = Frames.Close("NSE VB-0042", "X4");

            Assert.NotEqual(lower, upper);
            Assert.True(ComVBP.IsFrameValid(lower));
            Assert.True(ComVBP.IsFrameValid(upper));
        }

        [Fact]
        public void IsFrameValid_RejectsAChangedCharacter_AndShortFrames()
        {
            string frame = Frames.Close("NSE VB-0042");

            Assert.False(ComVBP.IsFrameValid(frame.Replace("0042", "0043")));
            Assert.False(ComVBP.IsFrameValid("A01 05f\r"));
        }
    }
}
