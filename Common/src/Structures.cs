/*
 * Shared data shapes for the program: requests and replies exchanged with remote clients, class
 * and video catalogues, live bike readings, countdown timer patterns, and saved menu, screen and
 * weekly-class settings. Most types turn themselves into JSON with DataContractJsonSerializer in
 * ToString, writing to a memory stream and decoding the bytes as UTF-8. They come back through a
 * FromJSON method or a string constructor that logs a parse error to the console and then returns
 * null or keeps defaults. Types marked DataContract expose only their DataMember members, while
 * types marked only Serializable are written field by field under the field names, minus
 * NonSerialized fields. The serializer builds objects without running constructors or field
 * initializers, so a member missing from the JSON comes back as its type default, which is why
 * several getters replace null with a fallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using Common.Extensions;
using Common;
using System.Security.Cryptography;

namespace Common {
	/// <summary>
	/// Acts only as a container: it holds one shared constant and the nested types below, and has
	/// no instance state of its own.
	/// </summary>
	public class Structures {
		/// <summary>
		/// Sentinel repeat count. CustomTimerSettings puts it first in Repeats with the label ∞. If
		/// BuildPatternFromRemote gets it as repetitions, it adds no intervals, because that loop
		/// runs only for positive counts.
		/// </summary>
		public static readonly int REPEAT_COUNT_INFINITE = -255;

		/// <summary>
		/// Values are explicit, and DataRequest carries them as plain ints, so renumbering or
		/// reusing a value changes how an already serialised request is read; a new member needs a
		/// fresh number. Many actions come as a plain member paired with a Function-prefixed member
		/// with a neighbouring value, and the API_ members sit in a separate block starting at 401.
		/// </summary>
		public enum RequestType {
			None = 0,
			Login = 1,
			BeltData = 2,
			BeltDataFromTELLETRO = 3,
			GetSettings = 4,
			SetSetting = 5,
			GetStrings = 6,
			DummyTiles = 7,
			ToggleTileFocus = 8,
			ResetBelts = 9,
			GetClasses = 10,
			GetBikes = 11,
			FunctionReloadSettings = 12,
			GetDemoBelts = 13,
			RegisterDemoBelt=14,
			LoadZoneMatch = 16,
			FunctionLoadZoneMatch = 17,
			ToggleBelt = 18,
			FunctionToggleBelt = 19,
			FunctionDummyTiles = 20,
			LinkBeltToBike = 21,
			FunctionLinkBeltToBike = 22,
			FunctionToggleTileFocus = 23,
			FunctionResetBelts = 24,
			SaveDemoBelt=25,
			NameBike=26,
			GetTimers=27,
			LoadTimer=28,
			FunctionLoadTimer=29,
			LaunchTELLETRO=30,
			ExitTELLETRO=31,
			FunctionExitTELLETRO=32,
			PlayPauseStop=33,
			FunctionPlayPauseStop=34,
			DummyBikes=35,
			FunctionDummyBikes=36,
			LogOut=37,
			ToggleTileSort=38,
			FunctionToggleTileSort=39,
			LoadVideo=40,
			FunctionLoadVideo=41,
			ChangeBeltStatus=42,
			FunctionChangeBeltStatus=43,
			CustomTimer=44,
			FunctionCustomTimer=45,
			FunctionResetDemoBelt=46,
			FunctionReloadDemoBelt=47,
			FunctionUploadRegisterDemoBelt=48,
			SyncDemoBelts=49,
			FunctionSyncDemoBelts = 50,
			GetAdVideos=51,
			GetPlaylistedVideos = 52,
			ShowAll=53,
			HideAll=54,
			FunctionShowAll=55,
			FunctionHideAll=56,
			ChangeBeltArrayStatus=57,
			FunctionChangeBeltArrayStatus=58,
			RandomGroups=59,
			FunctionRandomGroups = 60,
			Function_API_BeltList=61,
			FunctionLoadVideoByGUID=62,


			AssignGroups = 63,
			FunctionAssignGroups = 64,
			API_ClassList=401,
			API_StartClass=402,
			API_PlayState=403,
			API_ChangeBeltStatus=404,
			API_BeltList=405,
			API_VideoList=406,
			API_StartVideo=407
		}

		/// <summary>
		/// OptionalField on the last three fields lets data written without them still load. Those
		/// fields then hold their type defaults rather than the initializers shown, since
		/// deserialisation does not run initializers.
		/// </summary>
		[Serializable]
		internal class ServerSideSettings {
			internal string password = "";
			public ServerSideSettings() { }
			internal string targetZoneHighlight = "";
			internal string targetZoneMin = "";
			internal string targetZoneMax = "";
			[OptionalField]
			internal bool excludeOnClass = false;
			[OptionalField]
			internal int liveboardId = 0;
			[OptionalField]
			internal string entitlements = @"\[\]";
		}

		/// <summary>
		/// When FromJSON reads text that lacks one of the IsRequired=false members, that flag comes
		/// back false, not true, because the serializer builds the object without running the field
		/// initializers.
		/// </summary>
		[DataContract()]
		public class TileDataOptions {
			[DataMember()]
			public bool ShowRPM = true;
			[DataMember()]
			public bool ShowWatts = true;
			[DataMember()]
			public bool ShowKJ = true;
			[DataMember()]
			public bool ShowWattsOverWeight = true;
			[DataMember(IsRequired = false)]
			public bool ShowDistance = true;
			[DataMember(IsRequired = false)]
			public bool ShowEffort = true;
			[DataMember(IsRequired = false)]
			public bool ShowHR = true;
			[DataMember(IsRequired = false)]
			public bool ShowCalories = true;

			/// <summary>
			/// Serialises through a memory stream and decodes the bytes as UTF-8; many ToString
			/// methods below repeat this sequence with their own type. DataContract members are
			/// written in alphabetical order, so ShowCalories appears before ShowDistance whatever
			/// the field order here.
			/// </summary>
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TileDataOptions));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Returns null rather than throwing when the text is not valid JSON for this contract.
			/// The exception message only goes to the console, so callers must check for null.
			/// </summary>
			public static TileDataOptions FromJSON(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(TileDataOptions));
				try {
					return (Common.Structures.TileDataOptions)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return null;
			}
		}

		public class TileFocusButtonList : List<TileFocusButton> { }
		/// <summary>
		/// Each button holds only the focus it selects; the Effort initializer is always
		/// overwritten by the constructor. TileSortButton below follows the same shape for
		/// SortType.
		/// </summary>
		public class TileFocusButton {
			public TileFocus TileFocus = TileFocus.Effort;
			public TileFocusButton(TileFocus tileFocus) {
				this.TileFocus = tileFocus;
			}
		}

		public class TileSortButtonList : List<TileSortButton> { }
		public class TileSortButton {
			public SortType SortType = SortType.Nickname;
			public TileSortButton(SortType sortType) {
				this.SortType = sortType;
			}
		}

		/// <summary>
		/// Marked Serializable with private fields, so a field-based serializer writes t, d and p
		/// rather than the property names. Type is kept as an int in t and cast back on read, so an
		/// unknown number round-trips as an unnamed RequestType value.
		/// </summary>
		[Serializable]
		internal struct DataRequest {
			private int t;
			internal RequestType Type {
				get { return (RequestType)t; }
				set { t = (int)value; }
			}
			private string d;
			internal string Data {
				get { return d; }
				set { d = value; }
			}
			/// <summary>
			/// OptionalField lets data that lacks p still load; p then stays null rather than "",
			/// because the constructor is not run on that path.
			/// </summary>
			[OptionalField]
			private string p;
			internal string Password {
				get { return p; }
				set { p = value; }
			}
			/// <summary>
			/// r defaults to None. d and p start as empty strings here, whereas
			/// default(DataRequest) or the parameterless struct creation leaves them null.
			/// </summary>
			internal DataRequest(RequestType r = RequestType.None) {
				t = (int)r;
				d = "";
				p = "";
			}
			/// <summary>
			/// Password is left out, so logging a request through this string does not print it.
			/// </summary>
			public override string ToString() {
				return "{Type: " + Type.ToString() + ", Data: " + Data + "}";
			}
		}

		[Serializable]
		internal class BikeBeltPair {
			internal long beltNumber = -1;
			internal long bikeID = -1;
		}
		[Serializable]
		internal class SettingChange {
			/// <summary>
			/// The class has no setter for key, so Key reports -1 cast to Settings.SettingsType
			/// unless a serializer filled the private field.
			/// </summary>
			internal object value;
			private int key = -1;
			internal Settings.SettingsType Key {
				get {
					return (Settings.SettingsType)key;
				}
			}
		}

		/// <summary>
		/// ContentType and BinaryFile are both derived from Extension alone. The extension is
		/// compared exactly and case-sensitively, without a leading dot, so "PNG" or ".png" falls
		/// through to text/plain and counts as non-binary.
		/// </summary>
		internal struct ResponseBreakdown {
			internal string Filename;
			internal string Extension;
			internal string ContentType {
				get {
					switch (Extension) {
						case "htm":
							return "text/html";
						case "js":
							return "text/javascript";
						case "json":
							return "application/json";
						case "jpg":
							return "image/JPEG";
						case "png":
							return "image/png";
						case "css":
							return "text/css";
						case "ico":
							return "image/x-icon";
						default:
							return "text/plain";
					}
				}
			}
			/// <summary>
			/// Only ico, jpg and png count as binary; htm, js, json and css are treated as text
			/// like any unknown extension.
			/// </summary>
			internal bool BinaryFile {
				get {
					switch (Extension) {
						case "ico":
							return true;
						case "jpg":
							return true;
						case "png":
							return true;
						default:
							return false;
					}
				}
			}
			internal string Content;
			internal byte[] Bytes;
			internal DateTime Modified;
			internal string StatusCode;
		}

		[DataContract()]
		public class SettingForJSON {

			/// <summary>
			/// The short JSON names keep each setting entry small. AllowedValues is omitted
			/// entirely when null, because EmitDefaultValue is false.
			/// </summary>
			[DataMember(Name = "aV", EmitDefaultValue = false)]
			[DefaultValue((string)null)]
			public object[] AllowedValues { get; set; }

			[DataMember(Name = "k")]
			public int Key { get; set; }

			[DataMember(Name = "t")]
			public string Type { get; set; }

			[DataMember(Name = "v")]
			public object Value { get; set; }

			[DataMember(Name = "l")]
			public string Label { get; set; }

			/// <summary>
			/// Sort and Parent carry no DataMember, so they stay out of the JSON; Sort only drives
			/// SettingForJSONArray.Sort.
			/// </summary>
			public int Sort { get; set; }

			public string Parent { get; set; }

		}
		[DataContract()]
		public class SettingForJSONArray {

			[DataMember()]
			internal SettingForJSON[] settings {
				get { return Settings.ToArray(); }
			}

			public List<SettingForJSON> Settings = new List<SettingForJSON>();

			internal void Add(SettingForJSON settingForJSON) {
				Settings.Add(settingForJSON);
			}
			/// <summary>
			/// Orders by the Sort number, ascending. List.Sort is not stable, so entries that share
			/// a Sort value may end up in any order among themselves.
			/// </summary>
			internal void Sort() {
				Settings.Sort(SortBySort);
			}
			private int SortBySort(SettingForJSON x, SettingForJSON y) {
				return x.Sort.CompareTo(y.Sort);
			}
		}

		/// <summary>
		/// Key and value travel as k and v.
		/// </summary>
		[DataContract()]
		internal class StringForRemote {

			[DataMember(Name = "k")]
			public string Key { get; set; }
			[DataMember(Name = "v")]
			public string Value { get; set; }


			internal StringForRemote(string key, string value) {
				Key = key;
				Value = value;
			}

		}

		/// <summary>
		/// The JSON carries "videos" and "strings"; the strings array is copied from Strings at the
		/// moment of serialising.
		/// </summary>
		[DataContract()]
		internal class StringsForRemote {
			[DataMember(Name = "videos")]
			public OnDemandVideos OnDemandVideos;

			[DataMember()]
			internal StringForRemote[] strings {
				get { return Strings.ToArray(); }
			}

			internal List<StringForRemote> Strings = new List<StringForRemote>();

			internal void Add(StringForRemote stringForRemote) {
				Strings.Add(stringForRemote);
			}
		}

		[Serializable]
		public class DemoBeltFromRemoteForSave {
			public long originalBeltNumber = 0;
			public long beltNumber = 0;
			public string nickname;
		}

		/// <summary>
		/// Carries both contract styles. Under DataContract only BeltNumber and Nickname are
		/// written.
		/// </summary>
		[DataContract()]
		[Serializable()]
		public class DemoBelt {
			[DataMember()]
			public long BeltNumber;
			[DataMember()]
			public string Nickname;

			public DemoBelt(long beltNumber, string nickname) {
				this.BeltNumber = beltNumber;
				this.Nickname = nickname;
			}
		}

		/// <summary>
		/// Only DemoBelts is a data member, so ToString emits just the belt list; MaxWidth, the
		/// nickname and number fields and the keyboard target stay out of the JSON.
		/// </summary>
		[DataContract()]
		[Serializable()]
		public class DemoBeltArray {
			[DataMember()]
			public List<DemoBelt> DemoBelts = new List<DemoBelt>();
			public float MaxWidth = 0;

			private string _demoBeltNickname = "";
			public string DemoBeltNickname {
				get {
					return this._demoBeltNickname;
				}
				set {
					this._demoBeltNickname = value;
				}
			}

			public string DemoBeltNumber = "";
			public long DemoOriginalBeltNumber = -1;
			public string OriginalDemoBeltNickname = "";
			public int RegisterDemoBeltKeyboardTarget = 0;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DemoBeltArray));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Escapes nicknames on a clone, so the stored list keeps the raw text while the reply
			/// carries the HtmlEscaped form.
			/// </summary>
			public string ToWebRemoteResponse() {
				Structures.DemoBeltArray copy = this.Clone();
				copy.DemoBelts.ForEach((demoBelt) => {
					demoBelt.Nickname = demoBelt.Nickname.HtmlEscaped();
				});
				return copy.ToString();
			}

			/// <summary>
			/// Copies every belt into a new DemoBelt and copies each scalar field, so later edits
			/// to the copy's belts do not reach this instance. Strings are shared references, which
			/// is fine because they are immutable.
			/// </summary>
			public Structures.DemoBeltArray Clone() {
				Structures.DemoBeltArray Clone = new DemoBeltArray();
				Clone.DemoBelts = new List<DemoBelt>();
				for (int i = 0; i < this.DemoBelts.Count; i++) {
					Clone.DemoBelts.Add(new DemoBelt(this.DemoBelts[i].BeltNumber, this.DemoBelts[i].Nickname));
				}
				Clone.MaxWidth = this.MaxWidth;
				Clone.DemoBeltNickname = this.DemoBeltNickname;
				Clone.DemoBeltNumber = this.DemoBeltNumber;
				Clone.DemoOriginalBeltNumber = this.DemoOriginalBeltNumber;
				Clone.RegisterDemoBeltKeyboardTarget = this.RegisterDemoBeltKeyboardTarget;
				Clone.OriginalDemoBeltNickname = this.OriginalDemoBeltNickname;
				return Clone;
			}
		}

		/// <summary>
		/// Produces the JSON text of one string, quotes included: a String of He said "hi" becomes
		/// "He said \"hi\"". The serializer also writes each / as \/.
		/// </summary>
		[Serializable]
		internal struct StringToJSON {
			internal string String;
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(string));
				ser.WriteObject(stream, this.String);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		[Serializable()]
		internal class DemoBeltFromRemote {

			internal long beltNumber = -1;
			internal string nickname = "";

			internal bool male = true;
			internal int age = 0;
			internal float weight = 0;

		}

		[DataContract()]
		public class ZoneMatchDirectory {
			[DataMember()]
			public int index;
			[DataMember()]
			public int parentIndex;
			[DataMember()]
			public string name;
		}

		/// <summary>
		/// When built in code, timerColourString and timerLabel start with the initializers shown.
		/// After deserialising, a member absent from the JSON is null instead, which the two
		/// properties below cover.
		/// </summary>
		[DataContract()]
		public class ZoneMatchLines {
			[DataMember()]
			public int zone;
			[DataMember()]
			public int start;
			[DataMember()]
			public int order;
			[DataMember()]
			public string description;
			[DataMember()]
			public bool hasStations;
			[DataMember()]
			public string[] stations;
			[DataMember()]
			public string[] stationNames;
			[DataMember()]
			public string[] stationVideos;
			[DataMember()]
			public int[] stationZones;
			[DataMember(IsRequired = false)]
			public string[] stationAreas;
			[DataMember(IsRequired = false)]
			public string[] stationGroups;
			/// <summary>
			/// Written to JSON under the name timerColour, even though the field is
			/// timerColourString; TimerColourString returns the same default colour when this is
			/// null.
			/// </summary>
			[DataMember(IsRequired = false, Name = "timerColour")]
			private string timerColourString = "#018a43";
			/// <summary>
			/// Returns "" when timerLabel is null, which is what a line read from JSON without a
			/// timerLabel holds.
			/// </summary>
			public string TimerLabel {
				get {
					if (timerLabel == null) {
						return "";
					}
					return timerLabel;
				}
				set {
					timerLabel = value;
				}
			}
			public string TimerColourString {
				get {
					if (timerColourString == null) {
						return "#018a43";
					}
					return timerColourString;
				}
				set {
					timerColourString = value;
				}
			}
			[DataMember(IsRequired = false)]
			private string timerLabel = "";

			/// <summary>
			/// upNext, timerColour and images have no DataMember, so they are neither read from nor
			/// written to JSON. After deserialising, timerColour is the empty default Color rather
			/// than Transparent, and images is null.
			/// </summary>
			public bool upNext;
			public System.Drawing.Color timerColour = System.Drawing.Color.Transparent;
			public ZoneMatchImage[] images;
		}

		/// <summary>
		/// A trimmed class record holding only guid, name and duration.
		/// </summary>
		[DataContract()]
		public class ZoneMatchDetailAPI {
			[DataMember()]
			public string guid;
			[DataMember()]
			public string name;
			[DataMember()]
			public int duration;
		}

		[DataContract()]
		public class ZoneMatchDetail {
			[DataMember()]
			public string guid;
			[DataMember()]
			public string name;
			[DataMember()]
			public int zones;
			[DataMember()]
			public int duration;
			[DataMember()]
			public ZoneMatchLines[] lines;
			[DataMember()]
			public string comment;
			[DataMember()]
			public int dir;
			[DataMember()]
			public bool functional;
			[DataMember()]
			public bool hasStations;
			[DataMember()]
			public bool hasVideos;
			/// <summary>
			/// triggeredBy has no DataMember, so Clone, which goes through JSON, does not carry it
			/// over.
			/// </summary>
			public object triggeredBy;
			[DataMember()]
			public int Meps;
			[DataMember(IsRequired = false)]
			public bool recoveryClass = false;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchDetail));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// A data member with an empty setter, so the serializer can write it and also accept
			/// it on read. Incoming values are discarded, and the text is always recomputed from
			/// duration with the format chosen by Utilities.GetTimeFormat.
			/// </summary>
			[DataMember()]
			public string DurationText {
				get {
					return TimeSpan.FromSeconds(duration).ToString(Utilities.GetTimeFormat(duration));
				}
				set { }
			}

			/// <summary>
			/// IsZoneMatch is simply the opposite of functional.
			/// </summary>
			public bool IsZoneMatch {
				get {
					return !this.functional;
				}
			}
			/// <summary>
			/// Returns the largest numeric entry in any line's stationGroups; it returns 0 when
			/// hasStations is false or nothing parses, and non-numeric entries are skipped.
			/// Example: lines with groups {"1","2"} and {"3","x"} give 3. lines must be set
			/// whenever hasStations is true.
			/// </summary>
			public int NumberOfGroups {
				get {
					int groups = 0;
					int g = -1;
					if (this.hasStations) {
						for (int i = 0; i < this.lines.Length; i++) {
							if (this.lines[i].stationGroups != null) {
								for (int j = 0; j < this.lines[i].stationGroups.Length; j++) {
									if (Int32.TryParse(this.lines[i].stationGroups[j], out g)) {
										groups = Math.Max(g, groups);
									}
								}
							}
						}
					}
					return groups;
				}
			}

			/// <summary>
			/// Deep-copies by writing to JSON and reading the text back. Only data members survive,
			/// so triggeredBy and each line's upNext, timerColour and images are lost, and a failed
			/// read returns null.
			/// </summary>
			public ZoneMatchDetail Clone() {
				return FromJSON(this.ToString());
			}

			ZoneMatchDetail FromJSON(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchDetail));
				try {
					return (ZoneMatchDetail)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return null;
			}
			/// <summary>
			/// Null when lines is null or empty, or when the first line has no stations. Otherwise
			/// it is the station count of the first line only, for example 4 when that line lists
			/// four stations.
			/// </summary>
			public int? StationCount {
				get {
					return this.lines?.FirstOrDefault()?.stations?.Length;
				}
			}
		}
		[DataContract()]
		public class ZoneMatchImage {
			[DataMember()]
			public string guid;
			[DataMember()]
			public string text;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchImage));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		[DataContract()]
		public class ZoneMatchImageLine {
			[DataMember()]
			public ZoneMatchImage[] images;

			/// <summary>
			/// order is written to JSON as lineIndex.
			/// </summary>
			[DataMember(Name = "lineIndex")]
			public int order;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchImageLine));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}
		/// <summary>
		/// Groups the image lines of one class under its guid.
		/// </summary>
		[DataContract()]
		public class ZoneMatchImageLines {
			[DataMember()]
			public string guid;
			[DataMember()]
			public ZoneMatchImageLine[] lines;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchImageLines));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		[DataContract()]
		public class ZoneMatchArea {
			[DataMember(Name = "guid")]
			public string GUID;
			[DataMember(Name = "name")]
			public string Name;

			public string ToJSONString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchArea));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// CollectionDataContract makes this a bare JSON array of {"guid","name"} objects; FromJSON
		/// returns null on failure.
		/// </summary>
		[CollectionDataContract]
		public class ZoneMatchAreas : List<ZoneMatchArea> {
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchAreas));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
			public static ZoneMatchAreas FromJSON(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchAreas));
				try {
					return (ZoneMatchAreas)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return null;
			}
		}

		[DataContract()]
		public struct ZoneMatchDetailArray {
			[DataMember()]
			public ZoneMatchDetail[] classes;
			[DataMember(Name = "classImages")]
			public ZoneMatchImageLines[] images;
			[DataMember(Name = "areas")]
			public ZoneMatchAreas Areas;
			[DataMember(Name = "cacheDate", IsRequired = false)]
			public string CacheDate;

			/// <summary>
			/// Linear search with exact, case-sensitive string comparison. The first match wins,
			/// and "&lt;Not Found&gt;" comes back when there is none; classes must not be null.
			/// </summary>
			public string ClassNameFromGUID(string Guid) {
				for (int i = 0; i < this.classes.Length; i++) {
					if (this.classes[i].guid == Guid) {
						return this.classes[i].name;
					}
				}
				return "<Not Found>";
			}
			/// <summary>
			/// Same search as ClassNameFromGUID, but it returns the class object, or null when no
			/// guid matches.
			/// </summary>
			public ZoneMatchDetail ClassFromGUID(string guid) {
				for (int i = 0; i < this.classes.Length; i++) {
					if (this.classes[i].guid == guid) {
						return this.classes[i];
					}
				}
				return null;
			}
		}
		[Serializable]
		public struct ZoneMatchDirectoryArray {
			/// <summary>
			/// Serializable struct, so the JSON member name is the field name, directories.
			/// </summary>
			public ZoneMatchDirectory[] directories;
		}

		[Serializable]
		public class SpinBikeFromRemoteForName {
			public long bikeID;
			public string name;
		}

		[Serializable]
		internal struct SpinBikesForRemote {
			internal List<SpinBike> bikes;
			/// <summary>
			/// Projects each bike to a SpinBikeRemote of its id and BikeName, so a bike without a
			/// name is sent with its id as the name; bikes must be non-null. The wrapper's field,
			/// spinBikes, becomes the JSON key.
			/// </summary>
			public override string ToString() {
				SpinBikeRemoteArray arr = new SpinBikeRemoteArray();
				arr.spinBikes = new List<SpinBikeRemote>();
				for (int i = 0; i < this.bikes.Count; i++) {
					arr.spinBikes.Add(new SpinBikeRemote(this.bikes[i].BikeId, this.bikes[i].BikeName));
				}
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SpinBikeRemoteArray));
				ser.WriteObject(stream, arr);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// Serializable struct, so directories and classes are written under those field names.
		/// </summary>
		[Serializable]
		internal struct ZoneMatchForRemote {
			internal List<ZoneMatchDirectory> directories;
			internal List<ZoneMatchDetail> classes;
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchForRemote));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// classes starts as an empty list, so an instance never filled serialises with an empty
		/// classes array.
		/// </summary>
		[Serializable]
		internal class ZoneMatchForAPI {
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ZoneMatchForAPI));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
			internal List<Common.Structures.ZoneMatchDetailAPI> classes = new List<ZoneMatchDetailAPI>();
		}

		[Serializable]
		internal struct SpinBikeRemote {
			internal long bikeID;
			internal string bikeName;
			internal SpinBikeRemote(long bikeID, string bikeName) {
				this.bikeID = bikeID;
				this.bikeName = bikeName;
			}
		}
		/// <summary>
		/// Only BikeName and BikeId are data members, so ToString carries just those two; live
		/// readings and totals stay out of the JSON.
		/// </summary>
		[DataContract()]
		public class SpinBike {
			/// <summary>
			/// Assigning through the BikeId setter marks the bike inactive by pushing the last
			/// update an hour back. The name is loaded only for positive ids when loadName is true;
			/// otherwise BikeName falls back to the id text.
			/// </summary>
			public SpinBike(long bikeID, bool loadName = true) {
				this.BikeId = bikeID;
				if (bikeID > 0 && loadName) {
					this._bikeName = Utilities.LoadBikeName(bikeID);
					_kJ = 0;
					_intervalKJ = 0;
				}
			}
			private long _bikeId = -1;
			private int _rpm = 0;
			/// <summary>
			/// Divides the raw _watts, not the time-checked Watts, by LocalWeight as float
			/// division: 200 W at a weight of 80 gives 2.5. A LocalWeight of 0 gives infinity, or
			/// NaN when watts is also 0.
			/// </summary>
			public float WattsOverWeight {
				get {
					return (float)(this._watts / LocalWeight);
				}
			} //NOT YET EXPOSED TO CLIENTS

			private int _watts = 0;
			/// <summary>
			/// Reads 0 once the last update from Watts or RPM is more than 30 seconds old, so a
			/// bike that stops sending shows zero without anything clearing _watts.
			/// </summary>
			public int Watts {
				get {
					if (this._lastUpdateTime > DateTime.Now.AddSeconds(-30)) {
						return this._watts;
					} else {
						return 0;
					}
				}
				// Each reading adds energy for the time since the previous reading to both totals,
				// as kJ = watts × seconds / 1000: 200 W after a 2 s gap adds 0.4 kJ. Gaps of 30 s
				// or more, zero or negative watts, and the first reading add nothing; the first
				// reading's previous timestamp is tick 0.
				set {
					this._watts = value;
					this._lastUpdateTime = DateTime.Now;
					TimeSpan now = new TimeSpan(DateTime.Now.Ticks);
					Double diff = (now.TotalMilliseconds - this._lastWattsUpdate.TotalMilliseconds) / 1000;
					if (diff < 30 && value * diff > 0) {
						this._kJ += value * (float)diff / 1000;
						this._intervalKJ += value * (float)diff / 1000;
					}
					this._lastWattsUpdate = now;
				}
			}
			public int HR = 0;        //NOT YET EXPOSED TO CLIENTS
			public float Distance = 0;  //NOT YET EXPOSED TO CLIENTS

			private string _bikeName = "";
			/// <summary>
			/// Returns the id as text while the stored name is "", for example "12". A name set to
			/// null is returned as null, since only "" triggers the fallback.
			/// </summary>
			[DataMember()]
			public string BikeName {
				get {
					return (this._bikeName == "") ? this.BikeId.ToString() : this._bikeName;
				}
				set {
					this._bikeName = value;
				}
			}

			private float _kJ = 0;
			private float _intervalKJ = 0;
			private bool _intervalRunning = false;
			private TimeSpan _lastWattsUpdate = new TimeSpan(0);
			public float LocalWeight = 0;

			/// <summary>
			/// Returns the interval total while _intervalRunning is set, otherwise the overall
			/// total. Assigning any value ignores it and resets both totals to 0.
			/// </summary>
			public float KJ {
				get {
					if (!this._intervalRunning) {
						return this._kJ;
					}
					return this._intervalKJ;
				}
				set {
					this._intervalKJ = 0;
					this._kJ = 0;
				}
			}
			/// <summary>
			/// Starts an hour in the past, so a new bike reports neither Watts nor BikeActive until
			/// a reading arrives.
			/// </summary>
			private DateTime _lastUpdateTime = DateTime.Now.AddHours(-1);
			/// <summary>
			/// True within 60 s of the last Watts or RPM update. Setting it false pushes the
			/// timestamp back an hour; setting it true does nothing.
			/// </summary>
			public bool BikeActive {
				get {
					return (this._lastUpdateTime > DateTime.Now.AddSeconds(-60));
				}
				set {
					if (!value) {
						this._lastUpdateTime = DateTime.Now.AddHours(-1);
					}
				}
			}

			/// <summary>
			/// RPM also refreshes the shared timestamp, so a bike that sends only RPM stays active
			/// and keeps returning its last stored watts.
			/// </summary>
			public int RPM {
				get {
					return this._rpm;
				}
				set {
					this._rpm = value;
					this._lastUpdateTime = DateTime.Now;
				}
			}

			[DataMember()]
			public long BikeId {
				get {
					return this._bikeId;
				}
				set {
					this._bikeId = value;
					this._lastUpdateTime = DateTime.Now.AddHours(-1);
				}
			}

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SpinBike));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// Has no contract attributes, so the serializer writes its public CountdownIntervalList.
		/// </summary>
		public class CountdownIntervals {
			public List<CountdownInterval> CountdownIntervalList = new List<CountdownInterval>();

			static public Structures.CountdownIntervals FromJSON(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.CountdownIntervals));
				try {
					return (Structures.CountdownIntervals)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return null;
			}

			static public string ToJSON(Structures.CountdownIntervals countdownIntervals) {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.CountdownIntervals));
				ser.WriteObject(stream, countdownIntervals);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Builds a new instance on every read, holding ten preset intervals from 30 s to 1800
			/// s, each with a fixed guid that FromGUID and CountdownIntervalsForRemote match
			/// against. Each caller gets its own copy to change.
			/// </summary>
			static public CountdownIntervals DefaultValues {
				get {
					Structures.CountdownIntervals result = new Structures.CountdownIntervals();
					result.Add(new Structures.CountdownInterval(30, "37d2a9b0-7904-4072-bf82-ba1a7a82fd8e"));
					result.Add(new Structures.CountdownInterval(60, "1750b16c-8933-42fb-9230-589be11a5feb"));
					result.Add(new Structures.CountdownInterval(90, "620fcc25-944f-41fc-9b47-0fe655793756"));
					result.Add(new Structures.CountdownInterval(120, "46d8510c-4556-4b54-86a4-c0f3cc72532b"));
					result.Add(new Structures.CountdownInterval(180, "fd762f2e-c3a5-4fd3-9ca5-32e77b5a1474"));
					result.Add(new Structures.CountdownInterval(300, "14584993-7967-4d67-ac1f-ba8eb9f51b85"));
					result.Add(new Structures.CountdownInterval(600, "3c70f983-5f9c-4661-9187-e4fc8484021a"));
					result.Add(new Structures.CountdownInterval(900, "99e6868f-2643-4a8c-97a6-7665e238a8f4"));
					result.Add(new Structures.CountdownInterval(1200, "b6ce7122-29f5-46a7-96e1-52732995f796"));
					result.Add(new Structures.CountdownInterval(1800, "b6ce7122-29f5-46a7-96e1-52732995f795"));

					return result;
				}
			}
			private void Add(CountdownInterval countdownInterval) {
				this.CountdownIntervalList.Add(countdownInterval);
			}
		}
		[Serializable()]
		public class CountdownInterval : ICloneable {
			public TimeSpan Duration;
			private System.Windows.Media.Color _overrideColor = System.Windows.Media.Color.FromArgb(0, 0, 0, 0);
			public bool Rest;
			public string Guid;
			public bool UseOverrideColor;
			private bool _isInitialCountDown = false;

			public CountdownInterval(double duration, string guid = "") {
				this.Duration = TimeSpan.FromSeconds(duration);
				this.Guid = guid;
			}
			public CountdownInterval(double duration, bool rest, string guid = "") {
				this.Duration = TimeSpan.FromSeconds(duration);
				this.Guid = guid;
				this.Rest = rest;
			}
			/// <summary>
			/// The only constructor that sets UseOverrideColor. The other two leave it false with a
			/// fully transparent colour; this one leaves Guid null.
			/// </summary>
			public CountdownInterval(int duration, System.Windows.Media.Color overrideColor, bool isInitialCountdown = false) {
				this.Duration = TimeSpan.FromSeconds(duration);
				this._overrideColor = overrideColor;
				this._isInitialCountDown = isInitialCountdown;
				this.UseOverrideColor = true;
			}

			/// <summary>
			/// Uses mm:ss up to 3599 s and hh:mm:ss from 3600 s: 90 s gives "01:30", and 3600 s
			/// gives "01:00:00".
			/// </summary>
			public string DurationText {
				get {
					string format = "mm\\:ss";
					if (this.Duration.TotalSeconds > 3599) format = "hh\\:mm\\:ss";
					return this.Duration.ToString(format);
				}
			}
			public System.Windows.Media.Color OverrideColor {
				get {
					return this._overrideColor;
				}
			}

			/// <summary>
			/// Rebuilds through the duration-and-guid constructor from TotalSeconds, then copies
			/// the rest of the state, including the private colour and the initial-countdown flag.
			/// </summary>
			public object Clone() {
				return new CountdownInterval(Duration.TotalSeconds, this.Guid) { Rest = this.Rest, _overrideColor = this._overrideColor, UseOverrideColor = this.UseOverrideColor, _isInitialCountDown = this._isInitialCountDown };
			}
			public bool IsInitialCountdown {
				get {
					return this._isInitialCountDown;
				}
			}
		}

		[Serializable()]
		public class CountdownIntervalPatterns {
			public List<CountdownIntervalPattern> CountdownIntervalPatternList = new List<CountdownIntervalPattern>();

			/// <summary>
			/// Builds nine built-in patterns in a fixed order. Most names come from Settings
			/// strings through Utilities.GetString, while the three ratio patterns use literal
			/// names. The looped patterns hold one work and one rest interval and repeat; the
			/// others spell out every round.
			/// </summary>
			public CountdownIntervalPatterns() {
				var strings = new Common.Settings().Strings;
				// Five 60 s work intervals separated by 5 s rests: nine intervals, 320 s in all,
				// not looped.
				CountdownIntervalPattern Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("fightGoneBad5", ref strings);
				Tabata.Guid = "9e14aa3e-4361-4a87-a6a9-d7976b1e96df";
				Tabata.IsLooped = false;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				CountdownIntervalPatternList.Add(Tabata);

				// Three 60 s work intervals with two 5 s rests: five intervals, 190 s.
				Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("fightGoneBad3", ref strings);
				Tabata.Guid = "514f2bc9-a127-435d-ba37-3c7e4bfc852e";
				Tabata.IsLooped = false;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(5, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				CountdownIntervalPatternList.Add(Tabata);

				// Eight rounds of 20 s work and 10 s rest, ending on a rest: sixteen intervals,
				// 240 s.
				Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("tabata", ref strings);
				Tabata.Guid = "514f2bc9-a127-435d-ba37-3c7e4bfc962e";
				Tabata.IsLooped = false;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				CountdownIntervalPatternList.Add(Tabata);

				// In the literal names the first number is the work seconds and the second the
				// rest seconds, so "10:20" works 10 s and rests 20 s, one cycle of 30 s.
				Tabata = new CountdownIntervalPattern();
				Tabata.Name = "10:20";
				Tabata.Guid = "eb498c00-9670-48ef-9787-de6afaf19ea8";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, true));
				CountdownIntervalPatternList.Add(Tabata);

				Tabata = new CountdownIntervalPattern();
				Tabata.Name = "20:10";
				Tabata.Guid = "eb498c00-9670-48ef-9787-de6afaf19ea9";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(10, true));
				CountdownIntervalPatternList.Add(Tabata);

				Tabata = new CountdownIntervalPattern();
				Tabata.Name = "40:20";
				Tabata.Guid = "eb498c00-9670-48ef-9787-de6afaf19ea0";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(40, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(20, true));
				CountdownIntervalPatternList.Add(Tabata);

				// The remaining three are looped work and rest pairs of 60/60, 120/60 and 180/60
				// seconds.
				Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("interval_1_1", ref strings);
				Tabata.Guid = "aeb6f3e2-c714-4991-a06a-128c9e6a8a34";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, true));
				CountdownIntervalPatternList.Add(Tabata);

				Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("interval_2_1", ref strings);
				Tabata.Guid = "c3edc331-84d7-4191-a9ab-6a59cc4dcd26";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(120, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, true));
				CountdownIntervalPatternList.Add(Tabata);

				Tabata = new CountdownIntervalPattern();
				Tabata.Name = Utilities.GetString("interval_3_1", ref strings);
				Tabata.Guid = "eccc2161-1578-47f1-9e2c-9498a54638f7";
				Tabata.IsLooped = true;
				Tabata.CountdownIntervalList.Add(new CountdownInterval(180, false));
				Tabata.CountdownIntervalList.Add(new CountdownInterval(60, true));
				CountdownIntervalPatternList.Add(Tabata);
			}
			/// <summary>
			/// Searches the built-in patterns first. The returned object is the stored one, not a
			/// copy, and IsCountdown is set on it in place. The result is null when neither the
			/// patterns nor the preset intervals match.
			/// </summary>
			public Structures.CountdownIntervalPattern FromGUID(string guid) {
				Structures.CountdownIntervalPattern countdownIntervalPattern = null;
				for (int i = 0; i < this.CountdownIntervalPatternList.Count; i++) {
					if (this.CountdownIntervalPatternList[i].Guid == guid) {
						countdownIntervalPattern = this.CountdownIntervalPatternList[i];
						countdownIntervalPattern.IsCountdown = true;
						// Setting i to Count ends the loop after the first match.
						i = this.CountdownIntervalPatternList.Count;
					}
				}
				if (countdownIntervalPattern == null) {
					// Falls back to the preset intervals, rebuilding DefaultValues on each access.
					// A match is wrapped in a new pattern with an empty name and guid that is not
					// looped.
					for (int i = 0; i < Structures.CountdownIntervals.DefaultValues.CountdownIntervalList.Count; i++) {
						if (Structures.CountdownIntervals.DefaultValues.CountdownIntervalList[i].Guid == guid) {
							countdownIntervalPattern = new Structures.CountdownIntervalPattern();
							countdownIntervalPattern.CountdownIntervalList.Add(Structures.CountdownIntervals.DefaultValues.CountdownIntervalList[i]);
							countdownIntervalPattern.IsCountdown = true;
							i = Structures.CountdownIntervals.DefaultValues.CountdownIntervalList.Count;
						}
					}
				}
				return countdownIntervalPattern;
			}
			/// <summary>
			/// A duration of 0 gives a single 60 s work interval with an empty name and guid.
			/// Otherwise it builds repetitions pairs of work and rest under a fresh guid: 40, 20, 3
			/// yields six intervals totalling 180 s. Zero or negative repetitions, including the
			/// infinite sentinel, leave the list empty.
			/// </summary>
			static public Structures.CountdownIntervalPattern BuildPatternFromRemote(int duration, int interval, int repetitions) {
				Structures.CountdownIntervalPattern countdownIntervalPattern = new Structures.CountdownIntervalPattern();

				if (duration == 0) {
					countdownIntervalPattern.CountdownIntervalList.Add(new CountdownInterval(60, false));
				} else {
					countdownIntervalPattern.Name = "";
					countdownIntervalPattern.Guid = System.Guid.NewGuid().ToString();
					countdownIntervalPattern.IsLooped = false;

					for (int i = 0; i < repetitions; i++) {
						countdownIntervalPattern.CountdownIntervalList.Add(new CountdownInterval(duration, false));
						countdownIntervalPattern.CountdownIntervalList.Add(new CountdownInterval(interval, true));
					}
				}

				return countdownIntervalPattern;
			}
		}


		[Serializable()]
		public class CountdownIntervalPattern : ICloneable {
			/// <summary>
			/// NonSerialized keeps the interval list out of field-based serialisation, so only
			/// IsLooped, Name, Guid and IsCountdown are written; CountdownIntervalsForRemote
			/// therefore sends patterns without their intervals.
			/// </summary>
			[NonSerialized()]
			public List<CountdownInterval> CountdownIntervalList = new List<CountdownInterval>();
			public bool IsLooped;
			public string Name = "";
			public string Guid = "";

			public bool IsCountdown;

			/// <summary>
			/// Joins each interval's TimeSpan text with a trailing dash and hashes the result with
			/// Utilities.MD5: 20 s then 10 s hashes "00:00:20-00:00:10-". Rest flags, looping and
			/// name are ignored, so patterns differing only in those share a fingerprint.
			/// </summary>
			public string FingerPrint {
				get {
					string fingerPrintString = "";
					for (int i = 0; i < this.CountdownIntervalList.Count; i++) {
						fingerPrintString += this.CountdownIntervalList[i].Duration.ToString() + "-";
					}
					return Utilities.MD5(fingerPrintString);
				}
			}

			/// <summary>
			/// Deep copy: every interval is cloned, so changing the copy's intervals leaves the
			/// original untouched.
			/// </summary>
			public object Clone() {
				return new CountdownIntervalPattern {
					CountdownIntervalList = CountdownIntervalList.Select(item => item.Clone()).Cast<CountdownInterval>().ToList(),
					IsLooped = this.IsLooped,
					Name = this.Name,
					Guid = this.Guid,
					IsCountdown = this.IsCountdown
				};
			}
			/// <summary>
			/// Sums one pass over the list: "10:20" gives 30 s even though it loops, and an empty
			/// list gives zero.
			/// </summary>
			public TimeSpan TotalDuration() {
				return this.CountdownIntervalList.Aggregate(new TimeSpan(), (accumulator, nextValue) => {
					return accumulator.Add(nextValue.Duration);
				});
			}
		}

		/// <summary>
		/// Both fields are Serializable members and are written under the names patterns and
		/// intervals.
		/// </summary>
		[Serializable]
		internal class CountdownIntervalsForRemote {
			public CountdownIntervalPatterns patterns;
			public CountdownIntervalForRemote[] intervals;

			/// <summary>
			/// Overwrites patterns and intervals on every call before serialising, so values
			/// assigned beforehand are discarded. intervals holds structs, so the assignments write
			/// into the array elements themselves.
			/// </summary>
			public override string ToString() {
				this.patterns = new CountdownIntervalPatterns();
				Structures.CountdownIntervals countdownIntervals = Structures.CountdownIntervals.DefaultValues;
				this.intervals = new CountdownIntervalForRemote[countdownIntervals.CountdownIntervalList.Count];

				for (int i = 0; i < countdownIntervals.CountdownIntervalList.Count; i++) {
					this.intervals[i].guid = countdownIntervals.CountdownIntervalList[i].Guid;
					this.intervals[i].durationText = countdownIntervals.CountdownIntervalList[i].DurationText;
				}

				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CountdownIntervalsForRemote));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		[DataContract()]
		public class CustomTimerSettings {
			/// <summary>
			/// Duration, Interval and Repeat are the only data members, so the JSON is
			/// {"Duration":..,"Interval":..,"Repeat":..}. Setting one builds a pair whose label is
			/// the bare number: 20 becomes (20,"20") rather than the "00:20" listed in Durations.
			/// </summary>
			[DataMember()]
			internal int Duration {
				get {
					return this.CurrentDuration.Value;
				}
				set {
					this.CurrentDuration = new IntLabelPair(value, value.ToString());
				}
			}

			[DataMember()]
			internal int Interval {
				get {
					return this.CurrentInterval.Value;
				}
				set {
					this.CurrentInterval = new IntLabelPair(value, value.ToString());
				}
			}
			[DataMember()]
			internal int Repeat {
				get {
					return this.CurrentRepeatCount.Value;
				}
				set {
					this.CurrentRepeatCount = new IntLabelPair(value, value.ToString());
				}
			}

			//----- ==================================================
			//----- Further structures for ===
			//----- the UI (not exposed to JSON) ===
			//----- ==================================================
			public IntLabelPair[] Durations;
			public IntLabelPair[] Intervals;
			public IntLabelPair[] Repeats;

			/// <summary>
			/// Starts at (0,"-"), so a value of 0 counts as unchanged and the label stays "-". A
			/// deserialised instance has null here instead, which the getter and setter replace
			/// with (0,"0").
			/// </summary>
			private IntLabelPair _currentDuration = new IntLabelPair(0, "-");

			public IntLabelPair CurrentDuration {
				get {
					if (this._currentDuration == null) {
						this._currentDuration = new IntLabelPair(0, "0");
					}
					return this._currentDuration;
				}
				set {
					if (this._currentDuration == null) {
						this._currentDuration = new IntLabelPair(0, "0");
					}
					// The comparison uses Value only. Assigning Durations[1], (20,"00:20"), after
					// Duration was set to 20 keeps the old "20" label and does not rebuild
					// CountdownString.
					if (value.Value != this._currentDuration.Value) {
						this._currentDuration = value;
						this.BuildCountdownString();
					}
				}
			}

			private IntLabelPair _currentInterval = new IntLabelPair(0, "-");
			public IntLabelPair CurrentInterval {
				get {
					if (this._currentInterval == null) {
						this._currentInterval = new IntLabelPair(0, "0");
					}
					return this._currentInterval;
				}
				set {
					if (this._currentInterval == null) {
						this._currentInterval = new IntLabelPair(0, "0");
					}
					if (value.Value != this._currentInterval.Value) {
						this._currentInterval = value;
						this.BuildCountdownString();
					}
				}
			}

			private IntLabelPair _currentRepeatCount = new IntLabelPair(0, "-");
			public IntLabelPair CurrentRepeatCount {
				get {
					if (this._currentRepeatCount == null) {
						this._currentRepeatCount = new IntLabelPair(0, "0");
					}
					return this._currentRepeatCount;
				}
				set {

					if (this._currentRepeatCount == null) {
						this._currentRepeatCount = new IntLabelPair(0, "0");
					}
					if (value.Value != this._currentRepeatCount.Value) {
						this._currentRepeatCount = value;
						this.BuildCountdownString();
					}
				}
			}

			private string _countdownString = "";

			/// <summary>
			/// Fills the pick lists: thirteen durations from 15 s to 20 min, seven rests from 5 s
			/// to 60 s, and thirty-six repeat choices, where index 0 is the infinite sentinel and 1
			/// to 35 are literal counts. Current values keep their "-" placeholders, and
			/// CountdownString stays empty until a value changes.
			/// </summary>
			public CustomTimerSettings() {

				this.Durations = new IntLabelPair[13];
				this.Intervals = new IntLabelPair[7];
				this.Repeats = new IntLabelPair[36];

				this.Durations[0] = new IntLabelPair(15, "00:15");
				this.Durations[1] = new IntLabelPair(20, "00:20");
				this.Durations[2] = new IntLabelPair(30, "00:30");
				this.Durations[3] = new IntLabelPair(40, "00:40");
				this.Durations[4] = new IntLabelPair(45, "00:45");
				this.Durations[5] = new IntLabelPair(60, "01:00");
				this.Durations[6] = new IntLabelPair(90, "01:30");
				this.Durations[7] = new IntLabelPair(120, "02:00");
				this.Durations[8] = new IntLabelPair(180, "03:00");
				this.Durations[9] = new IntLabelPair(300, "05:00");
				this.Durations[10] = new IntLabelPair(600, "10:00");
				this.Durations[11] = new IntLabelPair(900, "15:00");
				this.Durations[12] = new IntLabelPair(1200, "20:00");
				this.Intervals[0] = new IntLabelPair(5, "00:05");
				this.Intervals[1] = new IntLabelPair(10, "00:10");
				this.Intervals[2] = new IntLabelPair(15, "00:15");
				this.Intervals[3] = new IntLabelPair(20, "00:20");
				this.Intervals[4] = new IntLabelPair(30, "00:30");
				this.Intervals[5] = new IntLabelPair(45, "00:45");
				this.Intervals[6] = new IntLabelPair(60, "01:00");
				this.Repeats[0] = new IntLabelPair(REPEAT_COUNT_INFINITE, "∞");
				for (int i = 1; i < 36; i++) {
					this.Repeats[i] = new IntLabelPair(i, "" + i);
				}
			}

			/// <summary>
			/// Does not chain to the parameterless constructor, so the pick lists stay null. Values
			/// are copied through the setters, each rebuilding the string on change: Duration 20,
			/// Interval 10, Repeat 8 gives "- x 20/-", then "- x 20/10", then "8 x 20/10". On a
			/// parse failure all three stay 0 and the string stays "".
			/// </summary>
			internal CustomTimerSettings(string jsonString) {
				//	{"Duration":0,"Interval":0,"Repeat":0} 
				Console.WriteLine(jsonString);
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CustomTimerSettings));
				try {
					CustomTimerSettings temp = (CustomTimerSettings)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
					this.Duration = temp.Duration;
					this.Interval = temp.Interval;
					this.Repeat = temp.Repeat;
				} catch (Exception ex) {
					Console.WriteLine(ex.StackTrace);
				}
			}


			/// <summary>
			/// The text has the form repeat label x duration label / interval label, for example "8
			/// x 00:20/00:10" when the pairs come from the pick lists.
			/// </summary>
			private void BuildCountdownString() {
				this._countdownString = this.CurrentRepeatCount.Label + " x " + this.CurrentDuration.Label + "/" + this.CurrentInterval.Label;
			}
			public string CountdownString {
				get {
					return this._countdownString;
				}
			}


		}

		/// <summary>
		/// The constructor is internal, so code outside this assembly cannot create pairs and uses
		/// the ones built here.
		/// </summary>
		public class IntLabelPair {
			public int Value;
			public string Label = "";
			internal IntLabelPair(int value, string label) {
				this.Value = value;
				this.Label = label;
			}
		}

		/// <summary>
		/// Serializable with internal fields, so the JSON names are guid and looped.
		/// </summary>
		[Serializable]
		internal class LoadTimerRequest {
			internal string guid = "";
			internal bool looped;
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(LoadTimerRequest));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// ConsoleName and Belts are not data members. The "belts" array is copied from Belts when
		/// written, and focus and sort are written as their numeric enum values.
		/// </summary>
		[DataContract()]
		public class RemoteBeltDataArray {
			
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RemoteBeltDataArray));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
			[DataMember()]
			public int groupCount;
			[DataMember()]
			public RemoteBeltData[] belts {
				get { return Belts.ToArray(); }
			}
			[DataMember()]
			public bool zoneMatchRunning=false;
			[DataMember()]
			public bool videoPlaying=false;
			[DataMember()]
			public bool SpinSite = true;
			[DataMember()]
			public TileFocus focus;
			[DataMember()]
			public SortType sort;
			public string ConsoleName = "";
			public List<RemoteBeltData> Belts = new List<RemoteBeltData>();

			public void Add(RemoteBeltData remoteBeltData) {
				this.Belts.Add(remoteBeltData);
			}
			public void Sort() {
				this.Belts.Sort(SortByNickname);
			}
			/// <summary>
			/// Puts on-screen entries first, then nicknames in ascending order, then higher belt
			/// numbers first: (true,"Amy",5), (true,"Amy",9), (false,"Ben",1) sorts to Amy 9, Amy
			/// 5, Ben. A null nickname throws when it is on the left side of a comparison.
			/// </summary>
			private int SortByNickname(RemoteBeltData x, RemoteBeltData y) {
				int diff = y.onScreen.CompareTo(x.onScreen);
				if (diff == 0) {
					diff = x.nickname.CompareTo(y.nickname);
				}
				if(diff == 0) {
					diff = y.belt.CompareTo(x.belt);
				}
				return diff;
			}
		}

		/// <summary>
		/// Wraps a belt list with the console and facility strings in one JSON object.
		/// </summary>
		[DataContract()]
		public class MinimalRemoteBeltDataWithFacility {
			[DataMember()]
			public string console = "";
			[DataMember()]
			public string facility = "";

			[DataMember()]
			public MinimalRemoteBeltDataArray beltData;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MinimalRemoteBeltDataWithFacility));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// CollectionDataContract makes this a bare JSON array of belt objects.
		/// </summary>
		[CollectionDataContract]
		public class MinimalRemoteBeltDataArray : List<MinimalRemoteBeltData> {

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MinimalRemoteBeltDataArray));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Hides List.Sort() for callers inside the assembly. Outside it, List.Sort() uses
			/// MinimalRemoteBeltData.CompareTo, which gives the same order.
			/// </summary>
			internal void Sort() {
				this.Sort(SortByNickname);
			}
			/// <summary>
			/// diff starts at 0, so nicknames are always compared in ascending order; ties go to
			/// the higher belt number first.
			/// </summary>
			private int SortByNickname(MinimalRemoteBeltData x, MinimalRemoteBeltData y) {
				int diff = 0;
				if (diff == 0) {
					diff = x.nickname.CompareTo(y.nickname);
				}
				if (diff == 0) {
					diff = y.beltNumber.CompareTo(x.beltNumber);
				}
				return diff;
			}
		}

		[DataContract()]
		public class MinimalRemoteBeltData : IComparable<MinimalRemoteBeltData> {
			[DataMember()]
			public long beltNumber;
			[DataMember()]
			public string nickname;
			[DataMember()]
			public int heartRate;
			[DataMember()]
			public int meps;
			[DataMember()]
			public int calories;
			[DataMember()]
			public int zone;
			[DataMember()]
			public int effort;
			[DataMember()]
			public string timestamp;
			/// <summary>
			/// Not an interface member here, so only direct callers use it; it orders exactly as
			/// CompareTo does.
			/// </summary>
			public int Compare(MinimalRemoteBeltData x, MinimalRemoteBeltData y) {
				int diff = 0;
				if (diff == 0) {
					diff = x.nickname.CompareTo(y.nickname);
				}
				if (diff == 0) {
					diff = y.beltNumber.CompareTo(x.beltNumber);
				}
				return diff;
			}
			public int CompareTo(MinimalRemoteBeltData y) {
				int diff = 0;
				if (diff == 0) {
					diff = this.nickname.CompareTo(y.nickname);
				}
				if (diff == 0) {
					diff = y.beltNumber.CompareTo(this.beltNumber);
				}
				return diff;
			}
		}

		[DataContract()]
		public class RemoteBeltData {
			[DataMember()]
			public long belt;
			[DataMember()]
			public string nickname;
			[DataMember()]
			public int hr;
			[DataMember()]
			public int meps;
			[DataMember()]
			public int cal;
			[DataMember()]
			public int zone;
			[DataMember()]
			public int effort;
			[DataMember()]
			public bool onScreen;
			[DataMember()]
			public bool inClass;
			/// <summary>
			/// spinBike is left out of the JSON when null, because EmitDefaultValue is false.
			/// </summary>
			[DataMember(EmitDefaultValue = false)]
			public TileSpinBike spinBike;
			[DataMember()]
			public int group;
			[DataMember()]
			public int rank;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RemoteBeltData));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		/// <summary>
		/// A fixed reply shape: empty belts and notRunning true, alongside the console name.
		/// </summary>
		[DataContract()]
		internal class RemoteBeltDataArrayEmpty {
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RemoteBeltDataArrayEmpty));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
			[DataMember()]
			internal string ConsoleName = "";
			[DataMember()]
			internal int[] belts = new int[] { };
			[DataMember()]
			internal bool notRunning = true;
		}

		[Serializable]
		public class RemoteDetailsArray {
			/// <summary>
			/// Serializable rather than DataContract, so the list goes out under the field name
			/// Remotes. _failedAttempts is NonSerialized, stays out of the JSON and keeps counting
			/// across calls.
			/// </summary>
			public List<RemoteDetails> Remotes = new List<RemoteDetails>();
			[NonSerialized]
			private int _failedAttempts;

			public override string ToString() {
				// If serialising fails, this waits 100 ms and retries by calling itself again;
				// every tenth failure gives "" instead, for which the Listener sends its empty list.
				try {
					MemoryStream stream = new MemoryStream();
					DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RemoteDetailsArray));
					ser.WriteObject(stream, this);
					string jsonString = Encoding.UTF8.GetString(stream.ToArray());
					stream.Close();
					return jsonString;
				} catch (Exception ex) {
					Console.WriteLine("RemoteDetailsArray: " + ex.Message);
					System.Threading.Thread.Sleep(100);
					return ++_failedAttempts % 10 == 0 ? "" : this.ToString();
				}
			}
			/// <summary>
			/// Escapes console names on copies of each entry, so the stored list keeps the raw
			/// names.
			/// </summary>
			public string ToWebRemoteResponse() {
				Structures.RemoteDetailsArray Clone = new RemoteDetailsArray();
				Clone.Remotes = this.Remotes.Select(remote => {
					Structures.RemoteDetails copy = remote.Clone();
					copy.ConsoleName = copy.ConsoleName.HtmlEscaped();
					return copy;
				}).ToList();
				return Clone.ToString();
			}

			/// <summary>
			/// Matches on Guid when one is given, otherwise on ConsoleName. Every matching entry
			/// gets its Received time refreshed. With no match, the new entry is stamped, appended,
			/// and the whole list is printed to the console.
			/// </summary>
			public void Add(RemoteDetails remoteDetails) {
				bool found = false;
				if (remoteDetails.Guid != null && remoteDetails.Guid != "") {
					for (int i = 0; i < this.Remotes.Count; i++) {
						if (this.Remotes[i].Guid == remoteDetails.Guid) {
							this.Remotes[i].Received = DateTime.Now;
							found = true;
						}
					}
				} else {
					for (int i = 0; i < this.Remotes.Count; i++) {
						if (this.Remotes[i].ConsoleName == remoteDetails.ConsoleName) {
							this.Remotes[i].Received = DateTime.Now;
							found = true;
						}
					}
				}
				if (!found) {
					remoteDetails.Received = DateTime.Now;
					this.Remotes.Add(remoteDetails);
					System.Console.WriteLine(this.ToString());
				}

			}

			/// <summary>
			/// Ignores null or text of six characters or fewer. On a parse failure the current list
			/// is kept; on success the parsed list replaces it rather than merging into it.
			/// </summary>
			public void FromJSON(string jsonString) {
				if (jsonString != null && jsonString.Length > 6) {

					DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Common.Structures.RemoteDetailsArray));
					try {
						RemoteDetailsArray temp = (Common.Structures.RemoteDetailsArray)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
						this.Remotes = temp.Remotes;
					} catch (Exception ex) {
						Console.WriteLine(ex.Message);
					}
				}
			}
			/// <summary>
			/// Copies each entry through RemoteDetails.Clone, so changing a copied entry leaves
			/// this list untouched.
			/// </summary>
			public Structures.RemoteDetailsArray Clone() {
				Structures.RemoteDetailsArray Clone = new Structures.RemoteDetailsArray();
				foreach (var item in this.Remotes) {
					Clone.Remotes.Add(item.Clone());
				}
				return Clone;
			}
		}

		[DataContract()]
		public class RemoteDetails {
			/// <summary>
			/// received, guid, slaveClasses and ip may be absent. A missing guid then reads as null
			/// rather than "", which Add treats like "" and falls back to ConsoleName. Received is
			/// written in the serializer's /Date(...)/ form.
			/// </summary>
			[DataMember(Name = "received", IsRequired = false)]
			public DateTime Received;
			[DataMember(Name = "url")]
			public string Url = "";
			[DataMember(Name = "consoleName")]
			public string ConsoleName = "";
			[DataMember(Name = "guid", IsRequired = false)]
			public string Guid = "";
			[DataMember(Name = "slaveClasses", IsRequired = false)]
			public bool SlaveClasses;
			[DataMember(Name = "ip", IsRequired = false)]
			public string IP;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RemoteDetails));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Copies all six fields. They are strings, a bool and a DateTime, so the copy shares
			/// nothing that can be changed in place.
			/// </summary>
			public Structures.RemoteDetails Clone() {
				return new Structures.RemoteDetails() {
					Url = this.Url,
					ConsoleName = this.ConsoleName,
					Guid = this.Guid,
					Received = this.Received,
					SlaveClasses = this.SlaveClasses,
					IP = this.IP
				};
			}
		}

		/// <summary>
		/// Filename and Lines are not data members, and Title travels as "label". A video read from
		/// JSON has null Filename and Lines, because the initializers do not run.
		/// </summary>
		[DataContract()]
		public class OnDemandVideo {
			[DataMember(Name = "duration")]
			public int Duration;
			[DataMember(Name = "guid")]
			public string Guid;
			public string Filename = "";
			[DataMember(Name = "name")]
			public string Name = "";
			[DataMember(Name = "label")]
			public string Title = "";
			[DataMember(Name = "external")]
			public bool External;

			public List<String> Lines = new List<string>();

			/// <summary>
			/// The getter shows hh:mm:ss above 3599 s. The setter accepts only text with exactly
			/// one colon: "2:30" sets 150 s, while "1:02:03" is ignored. Non-numeric parts throw a
			/// FormatException from Convert.ToInt32.
			/// </summary>
			public string DurationText {
				get {
					string format = "mm\\:ss";
					if (this.Duration > 3599) {
						format = "hh\\:mm\\:ss";
					}
					return TimeSpan.FromSeconds(this.Duration).ToString(format);
				}
				set {
					string[] split = value.Split(':');
					if (split.Length == 2) {
						this.Duration = Convert.ToInt32(split[0]) * 60 + Convert.ToInt32(split[1]);
					}
				}
			}

			public OnDemandVideo(string filename, string name, int duration, string title, string guid) {
				this.Filename = filename;
				this.Name = name;
				this.Title = title;
				this.Duration = duration;
				this.Guid = guid;
				this.External = false;
			}
		}

		[CollectionDataContract]
		public class OnDemandVideos : List<OnDemandVideo> {
			/// <summary>
			/// new OnDemandVideos() picks this empty constructor. videos.json is read only when a
			/// bool argument is passed to the constructor below.
			/// </summary>
			public OnDemandVideos() { }
			public OnDemandVideos(bool loadExternal = false) {
				this.LoadAdditionalVideos();
			}
			public OnDemandVideo[] Videos {
				get {
					return this.ToArray();
				}
			}
			/// <summary>
			/// Reads videos.json under Config.SoftwarePath. A missing file leaves the list
			/// unchanged, and a read or parse error is logged with nothing added.
			/// </summary>
			void LoadAdditionalVideos() {
				FileInfo jsonFile = new FileInfo(Config.SoftwarePath + "\\Content\\OnDemandVideo\\videos.json");
				if (jsonFile.Exists) {
					try {
						string jsonString = System.IO.File.ReadAllText(jsonFile.FullName);
						DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.OnDemandVideos));
						var s = Utilities.GenerateStreamFromString(jsonString);
						Structures.OnDemandVideos videos = (Structures.OnDemandVideos)ser.ReadObject(s);
						if (videos != null) {
							this.AddRange(videos);
						}
						s.Dispose();
					} catch (Exception ex) {
						System.Console.WriteLine(ex.Message);
					}
				}
			}
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OnDemandVideos));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
			/// <summary>
			/// Returns Title, which travels as "label", not Name. It takes the first exact guid
			/// match and gives "&lt;Not Found&gt;" when none.
			/// </summary>
			public string VideoNameFromGUID(string Guid) {
				for (int i = 0; i < this.Videos.Length; i++) {
					if (this.Videos[i].Guid == Guid) {
						return this.Videos[i].Title;
					}
				}
				return "<Not Found>";
			}
			/// <summary>
			/// Same search as VideoNameFromGUID, but it returns the video itself, or null.
			/// </summary>
			public OnDemandVideo VideoFromGUID(string Guid) {
				for (int i = 0; i < this.Videos.Length; i++) {
					if (this.Videos[i].Guid == Guid) {
						return this.Videos[i];
					}
				}
				return null;
			}
		}
		[CollectionDataContract]
		public class OnDemandVideosForRemote : List<OnDemandVideo> {
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OnDemandVideosForRemote));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}

		public class Language {
			public string Code = "";
			public Language(string code) {
				this.Code = code;
			}
		}

		[DataContract()]
		public class BeltStatusChange {
			[DataMember(Name = "beltNumber")]
			internal long BeltNumber = 0;
			[DataMember(Name = "status")]
			internal int Status = 1;
			/// <summary>
			/// Status keeps its initial 1 only when parsing fails. Valid JSON without "status"
			/// yields 0, because the parsed object's initializers do not run and its value is
			/// copied over.
			/// </summary>
			internal BeltStatusChange(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BeltStatusChange));
				try {
					BeltStatusChange temp = (BeltStatusChange)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
					this.Status = temp.Status;
					this.BeltNumber = temp.BeltNumber;
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}
		}

		[DataContract()]
		public class BeltArrayStatusChange {
			[DataMember(Name = "beltNumbers")]
			internal long[] BeltNumbers;
			[DataMember(Name = "status")]
			internal int Status = 1;
			/// <summary>
			/// On a parse failure BeltNumbers stays null and Status stays 1. As with
			/// BeltStatusChange, valid JSON without "status" gives 0.
			/// </summary>
			internal BeltArrayStatusChange(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BeltArrayStatusChange));
				try {
					BeltArrayStatusChange temp = (BeltArrayStatusChange)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
					this.Status = temp.Status;
					this.BeltNumbers = temp.BeltNumbers;
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}
		}

		public class Languages : List<Language> {
			/// <summary>
			/// Thirteen codes in a fixed order; Codes copies them in that same order, so an index
			/// into Codes matches the list index.
			/// </summary>
			public Languages() {
				Add(new Language("enGB"));   //English
				Add(new Language("ae"));   //Arabic
				Add(new Language("de"));   //German
				Add(new Language("es"));   //Spanish
				Add(new Language("fr"));   //French
				Add(new Language("kr"));   //Korean
				Add(new Language("it"));   //Italian
				Add(new Language("jp"));   //Japanese
				Add(new Language("pl"));    //Polish
				Add(new Language("pt"));    //Portuguese (Portugal)
				Add(new Language("ru"));		//Russian
				Add(new Language("se"));    //Swedish
				Add(new Language("zhCN"));   //Chinese - China
			}
			public string[] Codes {
				get {
					string[] codeArray = new string[this.Count];
					for (int i = 0; i < this.Count; i++) {
						codeArray[i] = this[i].Code;
					}
					return codeArray;
				}
			}

		}

		[DataContract()]
		public class MenuConfig {
			[DataMember()]
			public List<MenuConfigItem> Settings = new List<MenuConfigItem>();
			public MenuConfig() { }
			/// <summary>
			/// Replaces the list with the parsed one; unusable text leaves an empty list.
			/// </summary>
			public MenuConfig(string jsonString) {
				Structures.MenuConfig result = CopyFromJSONString(jsonString);
				this.Settings = result.Settings;
			}
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MenuConfig));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Text of six characters or fewer, or text that fails to parse, gives a new empty
			/// config. A null jsonString throws on Length.
			/// </summary>
			public MenuConfig CopyFromJSONString(string jsonString) {
				if (jsonString.Length > 6) {
					DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.MenuConfig));
					try {
						return (Common.Structures.MenuConfig)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
					} catch (Exception ex) {
						Console.WriteLine(ex.Message);
					}
				}
				return new Structures.MenuConfig();
			}

			/// <summary>
			/// Updates every entry with the given name, and appends a new item only when no name
			/// matched.
			/// </summary>
			public void AddSetting(string name, bool admin, bool excludeInstructor) {
				bool found = false;
				for (int i = 0; i < this.Settings.Count; i++) {
					if (this.Settings[i].Name == name) {
						this.Settings[i].Admin = admin;
						this.Settings[i].ExcludeInstructor = excludeInstructor;
						found = true;
					}
				}
				if (!found) {
					this.Settings.Add(new MenuConfigItem(name, admin, excludeInstructor));
				}
			}
		}

		[DataContract()]
		public class MenuConfigItem {
			[DataMember()]
			public string Name;
			[DataMember()]
			public bool Admin;
			[DataMember()]
			public bool ExcludeInstructor;

			public MenuConfigItem(string name, bool admin, bool excludeInstructor) {
				this.Name = name;
				this.Admin = admin;
				this.ExcludeInstructor = excludeInstructor;
			}
		}

		[CollectionDataContract()]
		public class ScreenConfig : List<ScreenConfigItem> {
			public ScreenConfig() { }
			/// <summary>
			/// Parsed items replace the contents. CheckDefaults then adds entries for monitors not
			/// yet covered, so the result always has at least one item per monitor.
			/// </summary>
			public ScreenConfig(string jsonString) {
				if (jsonString.Length > 6) {
					Structures.ScreenConfig result = CopyFromJSONString(jsonString);
					this.Clear();
					for (int i = 0; i < result.Count; i++) {
						this.Add(result[i]);
					}
				}
				this.CheckDefaults();
			}
			/// <summary>
			/// An index past the end gives a fresh default item that is not stored, with videos off
			/// and everything else on. Lookup is by list position, not ScreenIndex.
			/// </summary>
			public ScreenConfigItem GetOrDefault(int screenIndex) {
				if (this.Count > screenIndex) {
					return this[screenIndex];
				}
				return new ScreenConfigItem(screenIndex, false, true, true, true, true, true, new string[] { });
			}
			/// <summary>
			/// Only appends. With two saved items and three monitors, it adds an item for index 2,
			/// with videos on if that monitor is the primary. Existing items and items beyond the
			/// monitor count are left as they are.
			/// </summary>
			public void CheckDefaults() {
				for (int i = 0; i < System.Windows.Forms.SystemInformation.MonitorCount; i++) {
					System.Windows.Forms.Screen screen = null;
					if (System.Windows.Forms.Screen.AllScreens.Length > i) {
						screen = System.Windows.Forms.Screen.AllScreens[i];
					}

					if (i > this.Count - 1) {
						ScreenConfigItem screenConfigItem = new ScreenConfigItem(i, false, true, true, true, true, true, new string[] { });
						if (screen != null && screen.Primary) {
							screenConfigItem.ShowVideos = true;
						}
						this.Add(screenConfigItem);
					}
				}
			}
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ScreenConfig));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Returns an empty config when the text fails to parse, so the constructor then builds
			/// defaults for every monitor.
			/// </summary>
			public ScreenConfig CopyFromJSONString(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.ScreenConfig));
				try {
					return (Common.Structures.ScreenConfig)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return new Structures.ScreenConfig();
			}
		}

		[DataContract()]
		public class ScreenPosition {
			[DataMember()]
			public double Top { get; set; }
			[DataMember()]
			public double Left { get; set; }
			[DataMember()]
			public double Width { get; set; }
			[DataMember()]
			public double Height { get; set; }
			[DataMember()]
			public bool Maximized { get; set; }
		}

		[DataContract()]
		public class ScreenConfigItem {
			[DataMember()]
			public int ScreenIndex;
			[DataMember()]
			public bool ShowVideos;
			[DataMember()]
			public bool ShowAds;
			[DataMember()]
			public bool ShowClasses;
			[DataMember()]
			public bool ShowTiles;
			[DataMember()]
			public bool ShowSoftware;
			[DataMember()]
			public bool ShowTilesDuringClass;
			[DataMember(IsRequired = false)]
			public string[] Areas = new string[] { };

			[DataMember(IsRequired = false)]
			public bool ShouldRememberPosition { get; set; }

			[DataMember(IsRequired = false)]
			public ScreenPosition ScreenPosition { get; set; }

			public ScreenConfigItem(int screenIndex, bool showVideos, bool showAds, bool showClasses, bool showTiles, bool showSoftware, bool showTilesDuringClass, string[] areas) {
				this.ScreenIndex = screenIndex;
				this.ShowVideos = showVideos;
				this.ShowAds = showAds;
				this.ShowClasses = showClasses;
				this.ShowTiles = showTiles;
				this.ShowSoftware = showSoftware;
				this.ShowTilesDuringClass = showTilesDuringClass;
				this.Areas = areas;
			}
		}

		[DataContract()]
		public class RotatingClasses {
			/// <summary>
			/// Seven slots indexed 0 to 6, one per day number, each holding a class guid and
			/// optional times.
			/// </summary>
			[DataMember()]
			private RotatingClassFromServer _0 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _1 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _2 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _3 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _4 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _5 = new RotatingClassFromServer();
			[DataMember()]
			private RotatingClassFromServer _6 = new RotatingClassFromServer();
			public RotatingClasses() {

			}
			/// <summary>
			/// A parse failure leaves all seven slots empty as created by the initializers. Slots
			/// missing from otherwise valid JSON come back null.
			/// </summary>
			public RotatingClasses(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RotatingClasses));
				try {
					RotatingClasses temp = (RotatingClasses)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
					this._0 = temp._0;
					this._1 = temp._1;
					this._2 = temp._2;
					this._3 = temp._3;
					this._4 = temp._4;
					this._5 = temp._5;
					this._6 = temp._6;
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(RotatingClasses));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// A day outside 0 to 6 returns "" instead of throwing.
			/// </summary>
			public string GetGUIDByDayOfWeek(int day) {
				switch (day) {
					case 0:
						return this._0.GUID;
					case 1:
						return this._1.GUID;
					case 2:
						return this._2.GUID;
					case 3:
						return this._3.GUID;
					case 4:
						return this._4.GUID;
					case 5:
						return this._5.GUID;
					case 6:
						return this._6.GUID;
					default:
						return "";
				}
			}

			/// <summary>
			/// A day outside 0 to 6 is silently ignored.
			/// </summary>
			public void SetGUIDByDayOfWeek(int day, string guid) {
				switch (day) {
					case 0:
						this._0.GUID = guid;
						break;
					case 1:
						this._1.GUID = guid;
						break;
					case 2:
						this._2.GUID = guid;
						break;
					case 3:
						this._3.GUID = guid;
						break;
					case 4:
						this._4.GUID = guid;
						break;
					case 5:
						this._5.GUID = guid;
						break;
					case 6:
						this._6.GUID = guid;
						break;
				}
			}
			/// <summary>
			/// Clears the day's guid and then persists the whole set through Settings.SaveSetting.
			/// An out-of-range day still triggers the save, with nothing changed.
			/// </summary>
			public void DeleteClassEntry(int day) {
				switch (day) {
					case 0:
						this._0.GUID = "";
						break;
					case 1:
						this._1.GUID = "";
						break;
					case 2:
						this._2.GUID = "";
						break;
					case 3:
						this._3.GUID = "";
						break;
					case 4:
						this._4.GUID = "";
						break;
					case 5:
						this._5.GUID = "";
						break;
					case 6:
						this._6.GUID = "";
						break;
				}
				Settings.SaveSetting(Settings.SettingsType.RotatingClasses, this.ToString());
			}
			/// <summary>
			/// Counts slots whose guid is not "". A null guid, which a slot read from JSON without
			/// "guid" would have, counts as valid.
			/// </summary>
			internal int ValidCount() {
				int count = 0;
				if (this._0.GUID != "") { count++; }
				if (this._1.GUID != "") { count++; }
				if (this._2.GUID != "") { count++; }
				if (this._3.GUID != "") { count++; }
				if (this._4.GUID != "") { count++; }
				if (this._5.GUID != "") { count++; }
				if (this._6.GUID != "") { count++; }
				return count;
			}

			/// <summary>
			/// Gives the whole slot, including Times, and null for an out-of-range day.
			/// </summary>
			public RotatingClassFromServer GetRotatingClassByDayOfWeek(int day) {
				switch (day) {
					case 0: return this._0;
					case 1: return this._1;
					case 2: return this._2;
					case 3: return this._3;
					case 4: return this._4;
					case 5: return this._5;
					case 6: return this._6;
					default: return null;
				}
			}
		}

		[DataContract()]
		public class RotatingClassesFromServer {
			/// <summary>
			/// JSON member repeatingClasses. ToString returns only the inner set's JSON, not this
			/// wrapper's.
			/// </summary>
			[DataMember()]
			private RotatingClasses repeatingClasses = new RotatingClasses();

			public override string ToString() {
				return repeatingClasses.ToString();
			}
			public int ValidCount() {
				return repeatingClasses.ValidCount();
			}
		}

		[DataContract()]
		public class RotatingClassFromServer {
			[DataMember(IsRequired = false, Name = "times")]
			public RotatingClassStartEnd[] Times;
			[DataMember(Name = "guid")]
			public string GUID;

			/// <summary>
			/// The parameterless constructor sets GUID to "". Deserialisation does not run it, so a
			/// slot read without "guid" holds null.
			/// </summary>
			public RotatingClassFromServer(string guid, RotatingClassStartEnd[] times) {
				this.GUID = guid;
				this.Times = times;
			}
			public RotatingClassFromServer() {
				this.GUID = "";
				this.Times = null;
			}
		}

		[DataContract()]
		public class RotatingClassStartEnd {
			[DataMember(Name = "start")]
			public string Start;
			[DataMember(Name = "end")]
			public string End;
		}

		[DataContract()]
		public class SpinRanges {
			[DataMember(Name = "lowStart")]
			public int lowStart = 60;
			[DataMember(Name = "lowEnd")]
			public int lowEnd = 80;
			[DataMember(Name = "highStart")]
			public int highStart = 110;
			[DataMember(Name = "highEnd")]
			public int highEnd = 150;

			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(SpinRanges));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}

			/// <summary>
			/// Works like a static parser: it returns a new object, or null on failure, and does
			/// not change this instance. Members absent from the JSON come back 0, not the initial
			/// values shown above.
			/// </summary>
			public SpinRanges FromJson(string jsonString) {
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Structures.SpinRanges));
				try {
					return (Common.Structures.SpinRanges)ser.ReadObject(Utilities.GenerateStreamFromString(jsonString));
				} catch (Exception ex) {
					Console.WriteLine(ex.Message);
				}
				return null;
			}
		}

		[DataContract()]
		public class TileSpinBike {
			[DataMember()]
			public int RPM;
			[DataMember()]
			public int Watts;
			[DataMember()]
			public int KJ;
			/// <summary>
			/// IsActive has no DataMember, so it stays out of the JSON; KJ is sent as a whole
			/// number.
			/// </summary>
			public bool IsActive;
			[DataMember()]
			public float WattsOverWeight;
		}

		/// <summary>
		/// A plain list with no contract attributes, serialised as a JSON array of VideoForAPI
		/// objects with name, duration and guid.
		/// </summary>
		public class VideosForAPI : List<Common.Structures.VideoForAPI> {
			public override string ToString() {
				MemoryStream stream = new MemoryStream();
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(VideosForAPI));
				ser.WriteObject(stream, this);
				string jsonString = Encoding.UTF8.GetString(stream.ToArray());
				stream.Close();
				return jsonString;
			}
		}
		[DataContract()]
		public class VideoForAPI {
			[DataMember(Name = "duration")]
			internal int Duration;
			[DataMember(Name = "name")]
			internal string Name = "";
			[DataMember(Name = "guid")]
			internal string GUID = "";

			public VideoForAPI(string name, int duration, string guid) {
				this.Name = name;
				this.Duration = duration;
				this.GUID = guid;
			}
		}
		[DataContract()]
		public class CheckInResponse {
			/// <summary>
			/// Ok is false whenever the reply omits "ok".
			/// </summary>
			[DataMember(Name = "ok", IsRequired = false)]
			public bool Ok;
		}

		[Serializable]
		internal struct CountdownIntervalForRemote {
			/// <summary>
			/// Field names guid and durationText are the JSON names.
			/// </summary>
			internal string guid;
			internal string durationText;
		}

		[Serializable]
		internal struct SpinBikeRemoteArray {
			internal List<SpinBikeRemote> spinBikes;
		}

		/// <summary>
		/// Numbered from 1, so default(SortType), 0, is not a named value. RemoteBeltDataArray
		/// sends these numbers as they are.
		/// </summary>
		public enum SortType {
			Nickname = 1,
			MEPs = 2,
			Calories = 3,
			HR = 4,
			Effort = 5,
			RPM = 6,
			Watts = 7,
			WattsOverWeight = 8,
			KJ = 9,
			Ranking = 10,
			Distance =11
		}
		/// <summary>
		/// Also numbered from 1. The focus value in RemoteBeltDataArray is sent as this number.
		/// </summary>
		public enum TileFocus {
			Effort = 1,
			HR = 2,
			MEPs = 3,
			RPM = 4,
			Watts = 5,
			WattsOverWeight = 6,
			KJ = 7,
			Recovery = 8
		}
		public enum AdminLevel {
			None = 1,
			Instructor = 2,
			Owner = 3
		}
		public enum PlayState {
			Play = 1,
			Pause = 2,
			Stop = 3,
			Next = 4,
			Previous = 5
		}

		public enum ScaleModel {
			Tanita_SC240 = 1,
			Tanita_SC240_Imperial = 2,
			InBody_170 = 3,
			InBody_Q20 = 4,
			BodyMetrix = 5,
			InBody_230 = 6,
			Tanita_MC780U = 7
		}
		public enum ThemeType {
			DarkTheme = 1,
			LightTheme = 2,
			DarkThemeLightClass = 3,
			LightThemeDarkClass = 4,
			customTheme = 5
		}
		public enum RainingHeartsSetting {
			Off = 0,
			On = 1,
			ClassOnly = 2
		}
		/// <summary>
		/// Declaration order differs from numeric order, because playlist is 3 but sits after 4.
		/// Values are identified by number, not position.
		/// </summary>
		public enum AdVideo {
			Off = 0,
			All_I_Need = 1,
			This_is_Telletro = 2,
			This_is_Telletro_for_Clubs = 4,
			playlist = 3,
			MZ_Switch_Promo = 5
		}


	}
}
