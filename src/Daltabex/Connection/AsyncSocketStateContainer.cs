/*
 * Holds one 1024-byte buffer, created with each instance.
 */
#nullable disable
namespace Daltabex {
	class AsyncSocketStateContainer {

		public byte[] Buffer = new byte[1024];

	}

}
