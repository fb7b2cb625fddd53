/*
 * Checks two plugin helpers. The first is URLHelper, which reads the page URL's query into
 * unescaped values, where "%20" and "+" both become a space and a bare name maps to "". It takes
 * the player id from owner and gives null when the URL has no query. The second is SizeToParent,
 * which fits a texture into a 1000x500 parent. Parallel runs are turned off for the whole assembly
 * because these tests and JobTests share static state, such as Application.absoluteURL and the
 * console.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lansavia.Unity.CrossPromo.Tests
{
    public class HelperTests
    {
        [Fact]
        public void URLHelperReadsTheUnescapedParametersOfThePage()
        {
            Application.absoluteURL = "https://games.lansavia.com/play?owner=p%201&lang=pt+br&debug";
            Assert.Equal(new Dictionary<string, string> { ["owner"] = "p 1", ["lang"] = "pt br", ["debug"] = "" }, URLHelper.GetURLParametes());
            Assert.Equal("p 1", URLHelper.GetPlayerIdFromURL());

            Application.absoluteURL = "https://games.lansavia.com/play";
            Assert.Empty(URLHelper.GetURLParametes());
            Assert.Null(URLHelper.GetPlayerIdFromURL());
        }

        [Theory]
        [InlineData(100, 100, 0, 0.1f, 450, 450)]
        [InlineData(400, 100, 0, null, 1000, 250)]
        [InlineData(100, 200, 90, 0f, 500, 1000)]
        public void SizeToParentFitsByHeightElseByWidthAndSwapsTheBoundsWhenRotated(int textureWidth, int textureHeight, float rotation, float? padding, float width, float height)
        {
            var parent = new GameObject("parent");
            parent.transform.sizeDelta = new Vector2(1000, 500);
            var image = new GameObject("image", typeof(RawImage));
            image.transform.parent = parent.transform;
            image.transform.eulerAngles = new Vector3(0, 0, rotation);
            image.GetComponent<RawImage>().texture = new Texture2D(textureWidth, textureHeight);

            RawImage raw = image.GetComponent<RawImage>();
            Vector2 size = padding == null ? raw.SizeToParent() : raw.SizeToParent(padding.Value);

            // The last argument compares to three decimal places, so float rounding from the
            // padding (500 × 0.9 = 450) still passes.
            Assert.Equal(width, size.x, 3);
            Assert.Equal(height, size.y, 3);
        }
    }
}
