/*
 * Decodes only the shared peripheral header and records file revision 2.
 */
namespace SDD {
    public class SDDDoor : SDDPeripheralHeader {
        public SDDDoor(byte[] data) : base(data, 2) {

        }
    }
}
