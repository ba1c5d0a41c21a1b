/*
 * Holds one untyped cell value and references to its row and column, with no checks.
 */
using System;

namespace Plugin.Common {
	[Serializable]
	public class GenericCell {
		/// <summary>
		/// Stored as object, so any value, including null, is kept as given.
		/// </summary>
		private object value;

		private GenericRow row;

		private GenericColumn column;

		public object Value { get => this.value; set => this.value = value; }
		public GenericRow Row { get => row; set => row = value; }
		public GenericColumn Column { get => column; set => column = value; }
	}
}
