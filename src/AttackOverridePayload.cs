using System;

namespace CyriBex.Equipment {
	/// <summary>Override file payload; clients use the received value, the server its loaded file.</summary>
	public sealed class AttackOverridePayload {
		string _file = "";
		bool _repairing;
		public void Load(string packed) => _file = packed ?? "";
		public string Effective(bool client, string received) => client ? received ?? "" : _file;
		public void Handle(bool client, string published, Action<string> write, Action rebuild) {
			// Only the server repairs. Clients rebuild from whatever they received.
			if (!client) Repair(published, write);
			rebuild();
		}
		/// <summary>Writes the loaded file content back when the published value differs from it.</summary>
		public void Repair(string published, Action<string> write) {
			// The flag stops a write that raises the change again from starting a nested repair.
			// Text that already matches is not written.
			if (_repairing || string.Equals(published, _file, StringComparison.Ordinal)) return;
			try {
				_repairing = true;
				write(_file);
			} finally { _repairing = false; }
		}
	}
}
