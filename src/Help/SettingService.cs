namespace ScreeRecSetup.Help
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;

	using ScreeRecSetup.ViewModel;

	public class SettingService : BaseService
	{

		private static SettingService _instance;
		private string langCode;
		public static SettingService Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new SettingService();
				}
				return _instance;
			}
		}

		#region

		public delegate void LanguageChangedEvent(string region);
		public event LanguageChangedEvent LanguageChangedHandler;
		#endregion
		List<LanguageModel> _languageList = null;

		public SettingService()
		{

		}

		/// <summary>
		/// 語言列表
		/// </summary>
		public IEnumerable<LanguageModel> LanguageList
		{
			get
			{
				// The list is built once and cached; enum fields without LanguageAttribute are
				// left out, and the result is sorted by FieldName through LanguageModel.CompareTo.
				if (_languageList == null)
				{
					_languageList = new List<LanguageModel>();

					Type type = typeof(LanguageType);
					Array values = Enum.GetValues(type);

					foreach (object val in values)
					{
						object[] objs = type.GetField(val.ToString()).GetCustomAttributes(typeof(LanguageAttribute), false);
						if (objs != null && objs.Length > 0)
						{
							LanguageAttribute displayAttribute = (LanguageAttribute)objs[0];
							_languageList.Add(new LanguageModel()
							{
								Val = (int)val,
								FieldName = val.ToString(),
								DisplayName = displayAttribute.DisplayName,
								RegionCode = displayAttribute.RegionCode
							});
						}
					}

					_languageList.Sort();
				}
				return _languageList;
			}
		}
		public string LangCode { get => langCode; set => langCode = value; }
		string _language;
		public string Language
		{
			get { return _language; }
			set
			{
				_language = value;
				string language = value.Split('-')[0];
				string cutLanguage = LanguageHelper.LangRdTrans(LangCode, value);
				// An unresolved language falls back to "en-US", and the selected item follows it.
				if (cutLanguage == null)
				{
					_language = "en-US";//英文
					this.CurrentItem = _language;
				}
				else
				{
					_language = cutLanguage;
					// 列表里选中的语言跟着换
					if (cutLanguage != (this.CurrentItem as LanguageModel)?.RegionCode)
					{
						this.CurrentItem = _language;
					}
				}

				List<ResourceDictionary> list = new List<ResourceDictionary>();
				foreach (ResourceDictionary res in Application.Current.Resources.MergedDictionaries)
				{
					list.Add(res);
				}

				//更換語言檔
				string requestedCulture = @"pack://application:,,,/ScreeRecSetup;component/Lang/" + _language + ".xaml";
				// Only dictionaries that are already merged are searched, and they are matched on
				// the exact pack URI string; with no match the English dictionary is used.
				var resourceDictionary = list.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
				if (resourceDictionary == null)
				{
					requestedCulture = @"pack://application:,,,/ScreeRecSetup;component/Lang/en-US.xaml";
					resourceDictionary = list.FirstOrDefault(d => d.Source.OriginalString.Equals(requestedCulture));
				}

				// Removing and re-adding moves the dictionary to the end of MergedDictionaries,
				// and WPF resource lookups give later dictionaries precedence, so its keys
				// override the others.
				Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
				Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);

				if (LanguageChangedHandler != null)
				{
					//語言改編後，刷新主視窗
					LanguageChangedHandler.Invoke(value);
				}
				base.OnPropertyChanged("Language");
			}
		}

		LanguageModel _currentItem = null;
		/// <summary>
		/// 目前使用語言
		/// </summary>
		public object CurrentItem
		{
			get
			{
				if (_currentItem == null)
				{
					// Resolved lazily from Language on first read; a null Language throws inside
					// Equals only when the list holds at least one item.
					_currentItem = LanguageList.FirstOrDefault(item => item.RegionCode.Equals(this.Language));
				}

				return _currentItem;
			}
			set
			{
				LanguageModel model;

				string str = value as string;
				if (str != null)
				{
					// A string only updates the selection and does not change Language; this is
					// the form the Language setter uses.
					_currentItem = LanguageList.FirstOrDefault(item => item.RegionCode.Equals(str));
				}

				model = value as LanguageModel;
				if (model != null)
				{
					// A LanguageModel drives a full language switch through the Language setter
					// before it is stored as the selection.
					Language = model.RegionCode;
					_currentItem = model;
				}

				//通知更換語言成功
				base.OnPropertyChanged("CurrentItem");
			}
		}
	}

	public class LanguageModel : IComparable<LanguageModel>
	{
		/// <summary>
		/// Compares FieldName by the current culture; a null argument throws.
		/// </summary>
		public int CompareTo(LanguageModel compareModel)
		{
			//实现CompareTo（）方法，用来告诉程序如何进行相对顺序式的比较。
			return this.FieldName.CompareTo(compareModel.FieldName);
		}

		/// <summary>
		/// 語言值
		/// </summary>
		public int Val { get; set; } = -1;

		/// <summary>
		/// 欄位名
		/// </summary>
		public string FieldName { get; set; } = string.Empty;

		/// <summary>
		/// 顯示名稱
		/// </summary>
		public string DisplayName { get; set; } = string.Empty;

		/// <summary>
		/// 區域碼
		/// </summary>
		public string RegionCode { get; set; } = string.Empty;
	}

	/// <summary>
	/// Applied to LanguageType fields; with no arguments it defaults to the Simplified Chinese
	/// display name and "zh-CN".
	/// </summary>
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
	internal class LanguageAttribute : Attribute
	{
		/// <summary>
		/// 显示名称
		/// </summary>
		public string DisplayName { get; private set; }

		/// <summary>
		/// 區域碼
		/// </summary>
		public string RegionCode { get; private set; }

		/// <summary>
		/// 构造
		/// </summary>
		/// <param name="displayName"></param>
		/// <param name="regionCode"></param>
		/// <param name="fieldName"></param>
		public LanguageAttribute(string displayName = "简体中文", string regionCode = "zh-CN", [System.Runtime.CompilerServices.CallerMemberName] string fieldName = null)
		{
			DisplayName = displayName;
			RegionCode = regionCode;
		}
	}
}
