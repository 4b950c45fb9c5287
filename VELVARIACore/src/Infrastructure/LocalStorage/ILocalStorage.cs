/*
 * Keeps per-location user parameters as typed values. A LocalStorage loads all matching UserParam
 * rows from IUserParamsEngine when it is built. On first access it hands out typed entries,
 * deserialized from each row's JSON Val and then cached by name. Save writes every cached entry
 * back as JSON and passes the whole row list to SaveParams. LocalStorageFactory builds instances
 * for a given or the current user and firm, while LocalStorageData<T> pairs a value with the name,
 * ID and firm held by LocalStorageMetaData.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.LANLAREL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.Infrastructure.LocalStorage
{
	public class LocalStorage : IEnumerable<LocalStorageMetaData>
	{
		readonly string location;
		readonly string userID;
		readonly long firmID;

		IUserParamsEngine storageProvider;
		List<UserParam> source;
		IList<LocalStorageMetaData> internalStorage;

		/// <summary>
		/// Shared by both internal constructors; location must be non-blank, and the cache starts
		/// empty so every entry is created lazily by GetStorage.
		/// </summary>
		LocalStorage(IUserParamsEngine storageProvider, string location)
		{
			if (string.IsNullOrWhiteSpace(location))
				throw new ArgumentNullException(nameof(location));

			this.storageProvider = storageProvider;
			this.location = location;

			internalStorage = new List<LocalStorageMetaData>();
		}
         
		/// <summary>
		/// Firm-wide variant: parameters are loaded with a null user, so UserID stays null and Save
		/// writes new rows without a user.
		/// </summary>
		internal LocalStorage(IUserParamsEngine storageProvider, string location, long firmID) : this(storageProvider, location)
		{
			this.firmID = firmID;
			source = storageProvider.GetParams(location, null, firmID);
		}
        
		internal LocalStorage(IUserParamsEngine storageProvider, string location, long firmID, string userID) : this(storageProvider, location)
		{
			if (string.IsNullOrWhiteSpace(userID))
				throw new ArgumentNullException(nameof(userID));

			this.firmID = firmID;
			this.userID = userID;
			source = storageProvider.GetParams(location, userID, firmID);
		}

		public string Location => location;

		public string UserID => userID;
         
		public long FirmID => firmID;

		public T GetStorageVal<T>(string name, bool withinFirm = false, T defaultValue = default(T)) => GetStorage(name, withinFirm, defaultValue).Value;

		public T GetStorageValPrm<T>(string name, out bool isNew) => GetStorage<T>(name, false, default(T), out isNew).Value;

		public void SetStorageVal<T>(string name, T val)
		{
			// Passing val as the default matters only for a new entry; the assignment then
			// overwrites an existing cached or loaded value.
			GetStorage<T>(name, false, val).Value = val;
		}

		/// <summary>
		/// Looks only in the cache, matching names case-insensitively; the cast throws
		/// InvalidCastException if the same name was first requested with a different T.
		/// </summary>
		LocalStorageData<T> GetStorage<T>(string name) => (LocalStorageData<T>)internalStorage.FirstOrDefault(s => string.Compare(s.Name, name, true) == 0);

		LocalStorageData<T> GetStorage<T>(string name, bool withinFirm, T defaultValue)
		{
			return GetStorage(name, withinFirm, defaultValue, out bool _);
		}

		/// <summary>
		/// Resolution order is cache, then loaded rows, then a default, and only the last sets
		/// isNew. Example: GetStorageVal&lt;GridStorage&gt;("grid") with no stored row and no
		/// default yields a new GridStorage with an empty Columns list, because the default is null
		/// and Activator.CreateInstance is used, which needs a parameterless constructor; an int
		/// with no default gets 0 the same way.
		/// </summary>
		LocalStorageData<T> GetStorage<T>(string name, bool withinFirm, T defaultValue, out bool isNew)
		{
			isNew = false;
			var val = GetStorage<T>(name);

			if (val != null) return val;

			var param = source.FirstOrDefault(u => string.Compare(u.ParamName, name, true) == 0);

			if (param != null)
			{
				val = new LocalStorageData<T>(param.ID, name);
				val.Value = JsonConvert.DeserializeObject<T>(param.Val);
			}
			else
			{
				val = new LocalStorageData<T>(name);

				if (defaultValue == null || defaultValue.Equals(default(T)))
				{
					if (typeof(T) == typeof(string))
						val.Value = default(T);
					else
						val.Value = (T)Activator.CreateInstance(typeof(T));
				}
				else val.Value = defaultValue;

				isNew = true;
			}

			// FirmID is fixed here on first access; later calls with a different withinFirm find
			// the cached entry and leave it unchanged.
			val.FirmID = withinFirm ? firmID : 0;
			internalStorage.Add(val);

			return val;
		}

		public void Save()
		{
			foreach (LocalStorageMetaData param in internalStorage)
			{
				UserParam sourceParam;

				// Entries loaded from rows keep their positive ID and update that row in place;
				// Single throws if no row in source has that ID.
				if (param.ID > 0)
					sourceParam = source.Single(p => p.ID == param.ID);
				else
				{
					// Entries with ID 0 have no row yet, so a new one is appended with the
					// location upper-cased.
					sourceParam = new UserParam
					{
						UserID = UserID,
						Location = Location.ToUpper()
					};

					source.Add(sourceParam);
				}

				sourceParam.FirmID = param.FirmID;
				// The value is stored as compact JSON with null properties omitted; the name is
				// upper-cased, while lookups ignore case.
				sourceParam.Val = param.ToString();
				sourceParam.ParamName = param.Name.ToUpper();
			}

			storageProvider.SaveParams(source);
		}

		public IEnumerator<LocalStorageMetaData> GetEnumerator() => internalStorage.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => internalStorage.GetEnumerator();
	}


	public class LocalStorageFactory : ILocalStorageFactory
	{
		IUserParamsEngine localStorageProvider;

		public LocalStorageFactory(IUserParamsEngine localStorageProvider)
		{
			this.localStorageProvider = localStorageProvider;
		}

		/// <summary>
		/// Uses the current user and the firm of the current register, so both must be available at
		/// the time of the call.
		/// </summary>
		public LocalStorage CreateStorage(string location)
		{
			return CreateStorage(location, LANLARELApi.CurrentUserID, LANLARELApi.CurrentRegister.FirmId);
		}

		public LocalStorage CreateStorage(string location, string userID, long firmID)
		{
			return new LocalStorage(localStorageProvider, location, firmID, userID);
		}

		public LocalStorage CreateStorage(string location, long firmID)
		{
			return new LocalStorage(localStorageProvider, location, firmID);
		}
	}

	public class GridStorage
	{
		public DateTime? StartPeriod { get; set; }
		public DateTime? EndPeriod { get; set; }
		public int Position { get; set; }

		/// <summary>
		/// Derived from the two period fields, so it is left out of the stored JSON.
		/// </summary>
		[JsonIgnore]
		public bool PeriodIsSet => StartPeriod.HasValue && EndPeriod.HasValue;

		public List<ColumnSetting> Columns { get; internal set; } = new List<ColumnSetting>();
	}

	public class ColumnSetting
	{
		public ColumnSetting(string name)
		{
			this.Name = name;
		}

		public string Name { get;  }
		public bool Visible { get; set; }
		public double Width { get; set; }
	}

	public class LocalStorageData<T> : LocalStorageMetaData
	{
		internal LocalStorageData(int ID, string name) : base(ID, name)
		{

		}

		internal LocalStorageData(string name) : this(0, name)
		{

		}

		public T Value { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject(Value, Formatting.None, new JsonSerializerSettings {  NullValueHandling = NullValueHandling.Ignore} );
		}
	}

	public abstract class LocalStorageMetaData
	{
		internal LocalStorageMetaData(int ID, string name)
		{
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentNullException(nameof(name));

			this.ID = ID;
			Name = name;
		}

		public string Name { get; }

		public int ID { get; }

		public long FirmID { get; set; }
	}
}
