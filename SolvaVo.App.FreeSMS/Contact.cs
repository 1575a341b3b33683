namespace SolvaVo.App.FreeSMS
{
	/// <summary>
	/// Represents an entry of contact.
	/// </summary>
	public class Contact
	{
		/// <summary>
		/// Every field may be null, because the constructor and setters store whatever they are
		/// given without checking.
		/// </summary>
		private string _GroupName;
		private string _Name;
		private string _Phone;
		private string _Note;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="groupName">group name that this contact entry belongs.</param>
		/// <param name="name">name</param>
		/// <param name="phone">mobile phone number</param>
		/// <param name="note">additional informations</param>
		public Contact(string groupName, string name, string phone, string note)
		{
			// The values are stored as given, with no format check on the phone number, so parsing
			// or normalizing is left to whoever builds the contact.
			_GroupName = groupName;
			_Name = name;
			_Phone = phone;
			_Note = note;
		}

		/// <summary>
		/// Get or set groupname that this contact entry belongs.
		/// </summary>
		public string GroupName
		{
			get
			{
				return _GroupName;
			}
			set
			{
				_GroupName = value;
			}
		}

		/// <summary>
		/// Get or set name.
		/// </summary>
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;
			}
		}

		/// <summary>
		/// Get or set mobile phone number
		/// </summary>
		public string Phone
		{
			get
			{
				return _Phone;
			}
			set
			{
				_Phone = value;
			}
		}

		/// <summary>
		/// Get or set additional informations.
		/// </summary>
		public string Note
		{
			get
			{
				return _Note;
			}
			set
			{
				_Note = value;
			}
		}
	}
}
