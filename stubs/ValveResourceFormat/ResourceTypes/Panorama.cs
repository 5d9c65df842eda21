// Stand-in for the resource-format library's Panorama resource (compiled vector icon .vsvg_c):
// in this stand-in the DATA block holds the icon's SVG bytes as they are.
using ValveResourceFormat.Blocks;

namespace ValveResourceFormat.ResourceTypes
{
    public class Panorama : Block
    {
        public byte[] Data { get; private set; }

        protected internal override void Read(byte[] data)
        {
            base.Read(data);
            Data = data;
        }
    }
}
