/*
 * One read chunk: a buffer and its count of valid bytes.
 */
namespace CharacterHub
{
    public class HubDataPacket
    {
        public byte[] Data;
        public int Count;
    }
}
