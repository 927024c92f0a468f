/*
 * Builds frames the way the instrument lays them out, and checks that ComVBP.IsFrameValid accepts
 * a frame whose four hex digits match the CRC of the text before them, in either case, and rejects
 * a changed or shortened one.
 */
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
            // Padding to length - 5 leaves room for the four CRC digits and the CR, so
            // Build("CFG", 119, ...) gives exactly 119 characters.
            var text = new StringBuilder(command.PadRight(length - 5));
            foreach (var field in fields)
            {
                // Remove then Insert overwrites the field's width at its column; a field reaching
                // past length - 5 makes Remove throw.
                text.Remove(field.Column, field.Text.Length).Insert(field.Column, field.Text);
            }
            return Close(text.ToString());
        }

        public static string Close(string content, string crcFormat = "x4")
        {
            // The CRC covers the whole content, command and spaces included; "x4" gives lowercase
            // digits, "X4" uppercase.
            return content + CRC.Calcul(content, content.Length).ToString(crcFormat) + "\r";
        }
    }

    public class FrameTests
    {
        [Fact]
        public void IsFrameValid_AcceptsTheFixedFrames()
        {
            string[] frames = { "CFG c65d\r", "A01 005f\r", "F01 012b\r", "F02 01DB\r", "F03 004B\r",
                                "F04 027B\r", "F05 03EB\r", "F06 031B\r", "AJ5 2346\r", "AJ1 2186\r" };

            Assert.All(frames, frame => Assert.True(ComVBP.IsFrameValid(frame), frame));
        }

        [Fact]
        public void IsFrameValid_AcceptsASentFrame_InEitherCase()
        {
            string lower = Frames.Close("NSE VB-0040");
            string upper = Frames.Close("NSE VB-0040", "X4");

            Assert.NotEqual(lower, upper);
            Assert.True(ComVBP.IsFrameValid(lower));
            Assert.True(ComVBP.IsFrameValid(upper));
        }

        [Fact]
        public void IsFrameValid_RejectsAChangedCharacter_AndShortFrames()
        {
            string frame = Frames.Close("NSE VB-0042");

            Assert.False(ComVBP.IsFrameValid(frame.Replace("0042", "0043")));
            // Only three hex digits before the CR, so the frame is one character short.
            Assert.False(ComVBP.IsFrameValid("A01 05f\r"));
        }
    }
}
