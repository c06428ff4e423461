/*
 * Checks that a green curtain item gives its curtain colour as the key colour only while UseEffect
 * is true, and -1 whenever the effect is off.
 */
using Xunit;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.Tests
{
    // VideoItem and VideoImageItem key every clip at rest with GetChromeKeyContext.
    public class ChromaKeyTests
    {
        [Fact]
        public void Key_colour_applies_only_while_the_effect_is_on()
        {
            var curtain = new GreenCurtainItem { CurtainColor = "#FF00FF00" };
            Assert.Equal(-1, curtain.GetChromeKeyContext().color);

            curtain.UseEffect = true;
            // The ARGB string #FF00FF00 comes back as 0x00FF00: the alpha byte is dropped and only
            // the RGB part remains.
            Assert.Equal(0x00FF00, curtain.GetChromeKeyContext().color);

            curtain.UseEffect = false;
            Assert.Equal(-1, curtain.GetChromeKeyContext().color);
        }
    }
}
