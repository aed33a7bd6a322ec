/*
 * Builds a Google Static Maps image URL for a map centred on one coordinate. The API key comes
 * from the app configuration, and a fixed dark colour scheme is appended to the URL.
 */
using Dorvetec.Driver.App.ViewModels;

namespace Dorvetec.Driver.App.Services.UI
{
    public static class MapUtil
    {
        public static string GetMapUrl(int width, int height, double latitude, double longitude)
        {
            // The key is read from the MapsKey configuration entry on each call and inserted as
            // is.
            var key = Startup.Configuration["MapsKey"];
            // Width and height give the image size in pixels, for example 400x300; zoom is fixed
            // at 17, and the coordinates set the map centre.
            var url = $"https://maps.googleapis.com/maps/api/staticmap?key={key}&size={width}x{height}&zoom=17&center={latitude},{longitude}";
            // Each &style= segment names a feature and an element, followed by |-separated rules.
            // Geometry is painted in black and dark greys, text is lightened, and icons, POI
            // labels and transit lines are turned off; the output format is PNG.
            url += "&format=png&style=feature:all|element:labels.text.fill|color:0x191919|lightness:40|&style=feature:all|element:labels.text.stroke|visibility:on|color:0x000000|lightness:16|&style=feature:all|element:labels.icon|visibility:off|&style=feature:administrative|element:geometry.fill|color:0x000000|lightness:20|&style=feature:administrative|element:geometry.stroke|color:0x000000|lightness:17|weight:1.2|&style=feature:administrative.neighborhood|element:geometry.stroke|lightness:23|&style=feature:landscape|element:geometry|color:0x000000|lightness:20|visibility:on|&style=feature:landscape.man_made|element:all|visibility:on|&style=feature:landscape.man_made|element:geometry|lightness:31|&style=feature:landscape.man_made|element:geometry.fill|color:0x181818|visibility:off|lightness:-1|&style=feature:landscape.man_made|element:geometry.stroke|visibility:simplified|color:0x000000|&style=feature:landscape.natural|element:geometry.fill|visibility:on|color:0x222222|lightness:0|&style=feature:landscape.natural.landcover|element:geometry.fill|color:0x222222|visibility:on|&style=feature:landscape.natural.terrain|element:geometry.fill|visibility:on|color:0x222222|lightness:0|&style=feature:poi|element:geometry|lightness:-4|visibility:on|color:0x181818|&style=feature:poi|element:labels|visibility:off|&style=feature:road.highway|element:geometry.fill|color:0x333333|&style=feature:road.highway|element:geometry.stroke|color:0x000000|lightness:29|weight:0.2|&style=feature:road.arterial|element:geometry|color:0x000000|lightness:13|&style=feature:road.arterial|element:geometry.fill|visibility:on|color:0x333333|&style=feature:road.local|element:geometry|color:0x000000|lightness:16|&style=feature:road.local|element:geometry.fill|visibility:on|lightness:-17|color:0x333333|&style=feature:transit|element:geometry|color:0x000000|lightness:19|&style=feature:transit.line|element:geometry.fill|visibility:off|&style=feature:transit.line|element:labels|visibility:off|&style=feature:water|element:geometry|color:0x000000|lightness:0|";
            return url;
        }
    }
}
