/*
 * HRESULT codes and the one VARIANT type tag that the shell classes return.
 */
namespace Calbelia.Windows.COMDefinition {
	public class COMConst {
		public COMConst() {
		}

		public enum HRESULT : int {
			E_PENDING = -2147483638,
			E_NOTIMPL = -2147467263,
			E_FAIL = -2147467259,
			S_FALSE = 1,
			S_OK = 0,
		}

		public enum VARIANT : byte {
			LPSTR = 30,
		}
	}
}
