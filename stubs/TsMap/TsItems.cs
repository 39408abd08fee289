/*
 * STAND-IN for the map items of ts-map (not served by any package registry): a road piece and a
 * city, as the stand-in TsMapper reads them from tsmap.txt.
 */
#nullable disable
namespace TsMap.TsItem
{
    /// <summary>Stand-in: a straight piece of road from (X1, Z1) to (X2, Z2), in metres.</summary>
    public class TsRoadItem
    {
        public float X1, Z1, X2, Z2;
    }

    /// <summary>Stand-in: a city's place on the map.</summary>
    public class TsCityItem
    {
        public bool Hidden { get; set; }
        public TsCity City { get; set; }
        public float X { get; set; }
        public float Z { get; set; }
    }
}
