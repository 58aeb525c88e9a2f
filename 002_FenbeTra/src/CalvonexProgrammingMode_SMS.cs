/*
 * Parses an SMS command into a message plus name and phone pairs, and writes it back as an "sms"
 * script line. It cannot be sent, cloned, undone or inverted. Parse must run before ToScript,
 * because ToScript reads PhoneLists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeTra
{
	public class CalvonexProgrammingMode_SMS : CalvonexProgrammingMode
	{
		public struct PhoneItem
		{
			public string Name { get; set; }
			public string Phone { get; set; }
		}
		public string Message { get; private set; }
		public List<PhoneItem> PhoneLists { get; private set; }
		public CalvonexProgrammingMode_SMS ()
		{
		}
		/// <summary>
		/// Index 1 holds the message and the pairs start at index 2. For example,
		/// ["sms","Hi","Ann","555","Bob"] gives one pair and drops the unpaired "Bob". The list is
		/// only created when it is null, so a second Parse appends to it.
		/// </summary>
		public override bool Parse (List<string> commandParams)
		{
			if (commandParams.Count < 3)
				return false;

			Message = commandParams [1];

			if (PhoneLists == null)
				PhoneLists = new List<PhoneItem> ();
			for (int i = 2; i < commandParams.Count; i += 2) {
				if (i + 1 < commandParams.Count) {
					PhoneItem pi = new PhoneItem () {
						Name = commandParams [i],
						Phone = commandParams [i + 1]
					};
					PhoneLists.Add (pi);
				}
			}
			return true;
		}
		public override string ToScript ()
		{
			string message = Message;
			// Carriage returns and line feeds become the two-character sequences \r and \n, so the
			// message stays on one script line.
			message = message.Replace ("\r", "\\r");
			message = message.Replace ("\n", "\\n");
			message = string.Format ("\"{0}\"", message);

			// Each pair is quoted and followed by a space, so the line ends with a trailing space.
			string numbers = PhoneLists.Aggregate<PhoneItem, string> (string.Empty,
				(current, phoneList) => current + string.Format ("\"{0}\" \"{1}\" ", phoneList.Name, phoneList.Phone));

			return string.Format ("{0} {1} {2}", "sms", message, numbers);
		}
		public override string ToDesc ()
		{
			return "SMS";
		}
		public override string ToDescLess() {
			return "SMS";
		}
		public override bool Undo ()
		{
			return false;
		}
		public override void Send ()
		{
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Clone ()
		{
			throw new NotSupportedException ();
		}
		public override CalvonexProgrammingMode Invert ()
		{
			return null;
		}
	}
}
