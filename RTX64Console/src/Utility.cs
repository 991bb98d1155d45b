/*
 * Concatenates byte arrays in order, e.g. {1,2} and {3} give {1,2,3}.
 */
using System.Linq;

namespace RTX64Console {
    class Utility {

        public static byte[] CombineBytes(byte[][] arrays) {
            return arrays.SelectMany(x => x).ToArray();
        }

    }
}
