/*
 * A minimal IPersistFile. Load only records the path, and GetCurFile and GetClassID return the
 * stored fields. IsDirty reports not implemented, while Save and SaveCompleted do nothing. Load is
 * virtual, so subclasses can open the file there. The owner must set m_guid for GetClassID to
 * report a class.
 */
using System;
using System.Runtime.InteropServices;
using Calbelia.Windows.COMDefinition;

namespace Calbelia.Windows.COMClasses {
	// ==========================================================================
	// = public class PersistFile																			=
	// ==========================================================================
	// = This class implements IPersistFile.																		=
	// ==========================================================================
	public class PersistFile : UCOMIPersistFile {
		// Member variables...
		public Guid		m_guid;
		public string	m_FileName;

		#region IPersistFile Members


		public void GetClassID(out Guid pClassID) {
			pClassID=m_guid;
		}

		public void GetCurFile(out string ppszFileName) {
			ppszFileName=m_FileName;
		}

		public int IsDirty() {
			return unchecked((int)COMConst.HRESULT.E_NOTIMPL);
		}

		public virtual void Load(string pszFileName, int dwMode) {
			m_FileName=pszFileName;
		}

		public void Save(string pszFileName, bool fRemember) {}

		public void SaveCompleted(string pszFileName) {}

		#endregion
	}
}
