/*
 * Keeps the program's contact state in static dictionaries: remote directory contacts for the
 * current domain, local Outlook contacts, and the IMContact objects handed out by LookupIMData.
 * Remote data comes in through SetRemoteData, or from a per-domain JSON cache that LoadRemoteCache
 * reads on Reset or on a domain switch. It is normalized, keyed by extension, indexed by email and
 * phone, and pushed into every IM contact registered under a matching key. It is then written back
 * to the cache. IM contacts with no remote match take availability from Teams instead, through
 * UpdateIMDataTeams, until remote data claims them. ContactsLock guards the shared dictionaries,
 * and photo downloads run on background threads that queue on DownloadPhotoLock.
 */
using Microsoft.Office.Uc;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace LansaTia {
	public static class Model {
		// currently logged in user data

		public class CollaborationUser {
			[JsonProperty("host")]
			public string Host { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("extension")]
			public string Extension { get; set; }

			[JsonProperty("language")]
			public string Language { get; set; }

			[JsonProperty("license")]
			public string License { get; set; }

			[JsonProperty("isConferenceApiSupported")]
			public bool IsConferenceApiSupported { get; set; }

			[JsonProperty("app")]
			public string App { get; set; }
		}
		/// <summary>
		/// Written only by SetUserData and read only through GetUserData, both under ContactsLock
		/// and both copying field by field, so no caller ever holds this instance.
		/// </summary>
		private static CollaborationUser UserData = new CollaborationUser();


		// remote

		public class RemoteContactCache {
			/// <summary>
			/// Shape of contacts-remote.json, which SaveRemoteCache writes and LoadRemoteCache
			/// reads back.
			/// </summary>
			[JsonProperty("items")]
			public List<Collaboration.Contact> Items { get; set; }
		}

		/// <summary>
		/// Input to GetLocalContact. The constructor starts both lists empty, so a caller may fill
		/// only one of them.
		/// </summary>
		public class ContactLookupData {
			[JsonProperty("emails")]
			public List<string> Emails { get; set; }

			[JsonProperty("phones")]
			public List<string> Phones { get; set; }

			public ContactLookupData() {
				Emails = new List<string>();
				Phones = new List<string>();
			}
		}

		public class RemoteContact {
			public Collaboration.Contact Data { get; set; }
		}

		/// <summary>
		/// Selects the remote cache directory through Util.GetCacheDirectory. It changes only in
		/// SelectDomain and starts null, so the first non-null SelectDomain call always goes
		/// through.
		/// </summary>
		private static string Domain;
		/// <summary>
		/// Maps each non-empty email, extension or mobile number of a remote contact to the Ids of
		/// all remote contacts that share it. A list with more than one Id is ambiguous, and
		/// LookupIMData takes its first entry. RefreshRemoteLookup rebuilds it from scratch.
		/// </summary>
		private static Dictionary<string, List<string>> RemoteContactsLookup = new Dictionary<string, List<string>>();
		/// <summary>
		/// Keyed by Id, which SetRemoteData sets to "ext" plus the extension. Entries are only
		/// added or replaced, and they go away only when the whole dictionary is cleared.
		/// </summary>
		private static Dictionary<string, RemoteContact> RemoteContacts = new Dictionary<string, RemoteContact>();


		// local

		public class LocalContactCache {
			/// <summary>
			/// Shape of contacts-local.json, used by LoadLocalCache and SaveLocalCache.
			/// </summary>
			[JsonProperty("items")]
			public List<Outlook.Contact> Items { get; set; }
		}

		/// <summary>
		/// Same scheme as RemoteContactsLookup, built from the eleven email, IM and phone fields of
		/// each local contact.
		/// </summary>
		private static Dictionary<string, List<string>> LocalContactsLookup = new Dictionary<string, List<string>>();
		/// <summary>
		/// Keyed by the Outlook contact Id. SetLocalData skips contacts whose Id is empty.
		/// </summary>
		private static Dictionary<string, LocalContact> LocalContacts = new Dictionary<string, LocalContact>();

		public class LocalContact {
			public Outlook.Contact Data { get; set; }
		};

		public class LocalEventCache {
			[JsonProperty("items")]
			public List<Outlook.Event> Items { get; set; }
		}

		private static Dictionary<string, LocalEvent> LocalEvents = new Dictionary<string, LocalEvent>();

		public class LocalEvent {
			public Outlook.Event Data { get; set; }
		};


		// collaboration

		private static Dictionary<string, IMContact> IMContacts = new Dictionary<string, IMContact>();
		/// <summary>
		/// Guards Domain, UserData, the contact dictionaries and IMContacts. It is also held around
		/// the cache file reads and writes, so a load never reads a half-written file.
		/// DownloadPhoto takes it inside DownloadPhotoLock.
		/// </summary>
		private static readonly object ContactsLock = new object();
		private static readonly object EventsLock = new object();
		/// <summary>
		/// Serializes DownloadPhoto, so only one thread at a time checks, downloads or writes a
		/// photo cache file.
		/// </summary>
		private static readonly object DownloadPhotoLock = new object();

		/// <summary>
		/// Restores the last used domain from settings. LoadRemoteCache runs again even when
		/// SelectDomain returned early because the domain was unchanged, so the in-memory remote
		/// contacts are always replaced by the cache content, or cleared when there is none.
		/// </summary>
		public static void Reset() {
			var domain = "<default>";
			Settings.Visit((settings) => {
				domain = settings.LastDomain;
			});
			SelectDomain(domain);
			LoadRemoteCache();
		}


		/// <summary>
		/// Rebuilds the remote lookup under ContactsLock. The per-contact HashSet keeps one contact
		/// from being listed twice when two of its fields hold the same value. For example, if
		/// ext101 and ext102 both have email a@b, then "a@b" maps to [ext101, ext102] and a warning
		/// is logged.
		/// </summary>
		private static void RefreshRemoteLookup() {
			lock (ContactsLock) {
				RemoteContactsLookup.Clear();
				foreach (var entry in RemoteContacts.Values) {
					var lookups = new HashSet<string>();
					lookups.Add(entry.Data.Email);
					lookups.Add(entry.Data.Extension);
					lookups.Add(entry.Data.MobilePhone);

					foreach (var lookup in lookups) {
						if (lookup == null || lookup.Length == 0) {
							continue;
						}
						// A second contact with the same key is appended rather than replacing the
						// first, so the earlier contact stays first in the list.
						if (RemoteContactsLookup.ContainsKey(lookup)) {
							RemoteContactsLookup[lookup].Add(entry.Data.Id);
							Log.Warning("ambiguous remote lookup entry '{0}'", lookup);
							continue;
						}
						RemoteContactsLookup[lookup] = new List<string> { entry.Data.Id };
					}
				}
			}
		}

		/// <summary>
		/// Keys are stored as the fields hold them after Normalize, while GetLocalContact searches
		/// with trimmed, lower-cased strings, so a key matches only if it is already in that form.
		/// </summary>
		private static void RefreshLocalLookup() {
			lock (ContactsLock) {
				LocalContactsLookup.Clear();
				foreach (var localContact in LocalContacts.Values) {
					foreach (var lookup in new HashSet<string> {
						localContact.Data.IMAddress,
						localContact.Data.Email1,
						localContact.Data.Email2,
						localContact.Data.Email3,
						localContact.Data.MobileTelephone,
						localContact.Data.HomeTelephone,
						localContact.Data.HomeTelephone2,
						localContact.Data.WorkTelephone,
						localContact.Data.WorkTelephone2,
						localContact.Data.CarTelephone,
						localContact.Data.CallbackTelephone
					}) {
						if (lookup == null || lookup.Length == 0) {
							continue;
						}
						if (LocalContactsLookup.ContainsKey(lookup)) {
							LocalContactsLookup[lookup].Add(localContact.Data.Id);
							Log.Warning("ambiguous local lookup entry '{0}'", lookup);
							continue;
						}
						LocalContactsLookup[lookup] = new List<string> { localContact.Data.Id };
					}
				}
			}
		}

		/// <summary>
		/// Copies one remote contact into an IM contact and derives its availability and custom
		/// note text. It raises a single change event whose flags say what changed.
		/// </summary>
		private static void UpdateIMContact(IMContact im, RemoteContact remote) {
			// always reset the activity, so that it would be recalculated
			im.CustomActivity = null;

			var availabilityChanged = false;
			var nameChanged = false;
			var picChanged = false;
			var phoneChanged = false;
			var emailsChanged = false;
			var imAddressChanged = false;
			var locationChanged = false;
			var customActivityChanged = false;

			if (remote == null) {
				// set unknown
				im.RemoteId = null;
				im.Name = null;
				im.Emails = new List<string>();
				im.ExtPhone = null;
				im.CellPhone = null;
				im.WorkPhone = null;
				Log.Debug("[Contact {0}] Resetting Photo URL for IM contact {1}", im.Index, im.Uri);
				im.PhotoUrl = null;
				im.PhotoStream = null;
			} else {
				im.RemoteId = remote.Data.Id;
				if (im.Name != remote.Data.Name) {
					nameChanged = true;
					im.Name = remote.Data.Name;
				}
				
				// Drops the stream when there is none yet or the URL moved, so the stream never
				// belongs to an old picture. picChanged is raised on every remote update.
				if (im.PhotoStream == null || im.PhotoUrl != remote.Data.Picture) {
					// update picture cache
					im.PhotoStream = null;
					im.PhotoLoading = false;
				}
				picChanged = true;
				im.PhotoUrl = remote.Data.Picture;

				Serilog.Log.Debug("[Contact {0}] Setting Photo URL '{1}' for IM contact {2}", im.Index, im.PhotoUrl, im.Uri);
				// Empty remote values keep what the IM contact already has, so extension, phones
				// and emails are never blanked by this branch.
				if (remote.Data.Extension.Length > 0) {
					im.ExtPhone = remote.Data.Extension;
				}
				if (remote.Data.MobilePhone.Length > 0 && im.CellPhone != remote.Data.MobilePhone) {
					phoneChanged = true;
					im.CellPhone = remote.Data.MobilePhone;
				}
				if (remote.Data.OfficePhone.Length > 0 && im.WorkPhone != remote.Data.OfficePhone) {
					phoneChanged = true;
					im.WorkPhone = remote.Data.OfficePhone;
				}
				// The email list is replaced by a single entry only when the remote email is not
				// already in it. A longer list that contains it is kept.
				if (remote.Data.Email.Length > 0 && !im.Emails.Contains(remote.Data.Email)) {
					emailsChanged = true;
					im.Emails = new List<string> { remote.Data.Email };
				}

				if (remote == null) {
					im.Availability = ContactAvailability.ucAvailabilityNone;
					im.Location = null;
					im.Status = null;
				} else {
					var origAvailability = im.Availability;
					// Two inputs are combined: the summary from Presence.Type and the show state
					// from Presence.Show. When the summary is online, a non-Free show overrides
					// it. For example, summary Free with show Away gives Away.
					var summaryAvailability = Util.AvailabilityFromString(remote.Data.Presence.Type);
					var showAvailability = Util.AvailabilityFromString(remote.Data.Presence.Show);
					string activity = null;
					string location = null;

					if (summaryAvailability == ContactAvailability.ucAvailabilityNone || summaryAvailability == ContactAvailability.ucAvailabilityOffline) {
						im.Availability = summaryAvailability;
					} else {
						if (showAvailability == ContactAvailability.ucAvailabilityFree) {
							im.Availability = summaryAvailability;
						} else {
							im.Availability = showAvailability;
						}
					}
					
					// Even when the summary is None or Offline, a show of Away or DoNotDisturb
					// wins. For example, summary Offline with show DoNotDisturb gives
					// DoNotDisturb.
					if (summaryAvailability == ContactAvailability.ucAvailabilityNone || summaryAvailability == ContactAvailability.ucAvailabilityOffline) {
						if (showAvailability == ContactAvailability.ucAvailabilityAway || showAvailability == ContactAvailability.ucAvailabilityDoNotDisturb) {
							im.Availability = showAvailability;
						}
					}
					// The base activity text comes from a round trip from availability to string
					// to status text.
					activity = Util.StatusFromString(Util.AvailabilityToString(im.Availability));
					
					// A "/" in a .NET custom date format prints the culture's date separator. The
					// Replace turns a dot separator into a slash, so the text reads like 05/03/...
					// in every culture. An unparsable Until leaves the activity text unchanged.
					if (im.Availability == ContactAvailability.ucAvailabilityAway || im.Availability == ContactAvailability.ucAvailabilityDoNotDisturb) {
						if (remote.Data.Presence.Until != null && remote.Data.Presence.Until.Length > 0) {
							DateTime untilTs = DateTime.MinValue;
							try {
								untilTs = DateTime.Parse(remote.Data.Presence.Until);
								activity += string.Format(" - until {0:dd/MM/yyyy HH:mm}", untilTs).Replace(".", "/");
							} catch (Exception) {
							}
						}
						if (summaryAvailability == ContactAvailability.ucAvailabilityOffline) {
							location = "Offline";
						}
					}
					
					// A registered, talking, ringing or "rt" device lifts an Offline or None
					// contact to Away. Only "registered" adds the "Reachable by phone" note.
					if (im.Availability == ContactAvailability.ucAvailabilityOffline || im.Availability == ContactAvailability.ucAvailabilityNone) {
						if (
							remote.Data.Presence.Extra.DeviceShow == "registered" ||
							remote.Data.Presence.Extra.DeviceShow == "talking" ||
							remote.Data.Presence.Extra.DeviceShow == "ringing" ||
							remote.Data.Presence.Extra.DeviceShow == "rt"
						) {
							im.Availability = ContactAvailability.ucAvailabilityAway;
						}
						if (remote.Data.Presence.Extra.DeviceShow == "registered") {
							location = "Reachable by phone";
						}
					}
					// These device checks run whatever the availability is. "rt" sets both:
					// availability becomes Busy and the note becomes "On the phone / Ringing". For
					// example, summary Offline with device "talking" becomes Away, then Busy, and
					// the note reads "On the phone".
					if (remote.Data.Presence.Extra.DeviceShow == "ringing" || remote.Data.Presence.Extra.DeviceShow == "rt") {
						location = "Ringing";
					}
					if (remote.Data.Presence.Extra.DeviceShow == "talking" || remote.Data.Presence.Extra.DeviceShow == "rt") {
						activity = "On the phone";
						im.Availability = ContactAvailability.ucAvailabilityBusy;
					}

					// availability text etc
					if (im.Availability != origAvailability) {
						availabilityChanged = true;
					}
					// CustomActivity affect presence/custom note
					var origCustomActivity = im.CustomActivity;
					if (activity != null && location != null) {
						im.CustomActivity = activity + " / " + location;
					} else {
						if (activity != null) {
							im.CustomActivity = activity;
						} else if (location != null) {
							im.CustomActivity = location;
						}
					}
					if (im.CustomActivity != origCustomActivity) {
						customActivityChanged = true;
					}
					var origLocation = im.Location;
					// Location comes from the presence address. The location text built above only
					// feeds the custom note.
					im.Location = remote.Data.Presence.Extra.Location.Address;
					if (im.Location != origLocation) {
						locationChanged = true;
					}
					im.Status = remote.Data.Presence.Status;
				}
			}
			im.RaiseContactInformationChanged(availabilityChanged, nameChanged, phoneChanged, picChanged, emailsChanged, imAddressChanged, locationChanged, customActivityChanged);
		}

		/// <summary>
		/// Teams supplies only availability. RemoteId is always cleared, a null contact resets
		/// every field to unknown, and a real one changes just Availability. The custom note flag
		/// follows availability because CustomActivity was cleared first.
		/// </summary>
		private static void UpdateIMContactTeams(IMContact im, MsTeams.ContactData teamsContact) {
			// always reset the activity, so that it would be recalculated
			im.CustomActivity = null;

			var availabilityChanged = false;
			var nameChanged = false;
			var picChanged = false;
			var phoneChanged = false;
			var emailsChanged = false;
			var imAddressChanged = false;
			var locationChanged = false;
			var customActivityChanged = false;

			im.RemoteId = null;

			if (teamsContact == null) {
				im.Name = null;
				im.Emails = new List<string>();
				im.ExtPhone = null;
				im.CellPhone = null;
				im.WorkPhone = null;
				im.PhotoUrl = null;
				im.PhotoStream = null;
				im.Availability = ContactAvailability.ucAvailabilityNone;
				im.Location = null;
				im.Status = null;
			} else {
				if (im.Availability != teamsContact.Availability) {
					availabilityChanged = true;
					customActivityChanged = true;
				}
				im.Availability = teamsContact.Availability;
			}

			im.RaiseContactInformationChanged(availabilityChanged, nameChanged, phoneChanged, picChanged, emailsChanged, imAddressChanged, locationChanged, customActivityChanged);
		}

		/// <summary>
		/// Pushes every remote contact into matching IM contacts. The keys are the remote contact's
		/// trimmed extension, email and mobile, plus all emails and phones of a local contact found
		/// through them. An IM contact matched by several remote contacts ends up with the data of
		/// whichever comes last in the dictionary's enumeration.
		/// </summary>
		private static void UpdateIMData() {
			lock (ContactsLock) {
				foreach (var remote in RemoteContacts.Values) {
					HashSet<string> lookups = new HashSet<string>();
					lookups.Add(remote.Data.Extension.Trim());
					lookups.Add(remote.Data.Email.Trim());
					lookups.Add(remote.Data.MobilePhone.Trim());

					ContactLookupData lookupData = new ContactLookupData();
					lookupData.Emails = new List<string> { remote.Data.Email };
					lookupData.Phones = new List<string> { remote.Data.Extension, remote.Data.MobilePhone };

					LocalContact local = null;

					// A failed local search only means fewer keys, so its exception is dropped.
					try {
						local = GetLocalContact(lookupData);
					} catch (Exception) {
					}

					if (local != null && local.Data != null) {
						var data = local.Data.GetEmails();
						data.AddRange(local.Data.GetPhones());
						foreach (var x in data) {
							lookups.Add(x.Trim());
						}
					}

					var removeLookups = new List<string>();
					foreach (var lookup in lookups) {
						if (!IMContacts.ContainsKey(lookup)) {
							continue;
						}

						IMContact im = IMContacts[lookup];

						// Remote data takes over from Teams. Only email keys are handed to
						// MsTeams.RemoveLookups, which mirrors LookupIMData registering only keys
						// that contain '@'.
						if (im.IsFromTeams) {
							Log.Information("changing im contact {0} presence source from Teams to Collaboration", im.Uri);
							im.IsFromTeams = false;
							if (lookup.Contains('@')) {
								removeLookups.Add(lookup);
							}
						}
						Log.Verbose("updating im contact ({0}) '{1}' with remote data from '{2}'", im.Index, lookup, remote.Data.Id);
						// A failure on one IM contact is logged and the loop goes on with the
						// rest.
						try {
							UpdateIMContact(im, remote);
						} catch (Exception ex) {
							Log.Verbose("couldn't update IM contact: {0}", ex.Message);
						}
					}

					if (removeLookups.Count > 0) {
						MsTeams.RemoveLookups(removeLookups);
					}
				}
			}
		}

		/// <summary>
		/// Applies Teams presence to IM contacts that are still marked IsFromTeams. Contacts
		/// already claimed by remote data are skipped, so the remote source takes precedence. Keys
		/// are the Teams email plus the emails and phones of the matching local contact.
		/// </summary>
		public static void UpdateIMDataTeams(List<MsTeams.ContactData> teamsContacts) {
			lock (ContactsLock) {
				foreach (var teamsContact in teamsContacts) {
					HashSet<string> lookups = new HashSet<string>();
					lookups.Add(teamsContact.Email);

					ContactLookupData lookupData = new ContactLookupData();
					lookupData.Emails = new List<string> { teamsContact.Email };

					LocalContact local = null;

					try {
						local = GetLocalContact(lookupData);
					} catch (Exception) {
					}

					if (local != null) {
						var data = local.Data.GetEmails();
						data.AddRange(local.Data.GetPhones());
						foreach (var x in data) {
							lookups.Add(x);
						}
					}

					foreach (var lookup in lookups) {
						if (IMContacts.ContainsKey(lookup)) {
							IMContact im = IMContacts[lookup];
							if (im.IsFromTeams) {
								Log.Information("updating im contact ({0}) '{1}' with Teams data from '{2}'", im.Index, lookup, teamsContact.Uri);
								try {
									UpdateIMContactTeams(im, teamsContact);
								} catch (Exception) {
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Loads a contact's photo from the domain cache or the web, wraps it in a COM stream on
		/// the contact, and always raises a picture change event.
		/// </summary>
		private static void DownloadPhoto(IMContact contact, string url) {
			lock (DownloadPhotoLock) {
				// One day, in seconds, unless settings give PhotoRefreshTimeout.
				var refreshTimeout = 86400;
				Settings.Visit((settings) => {
					refreshTimeout = settings.PhotoRefreshTimeout;
				});
				string cacheDir = null;
				lock (ContactsLock) {
					cacheDir = Util.GetCacheDirectory(Domain);
				}
				try {
					Directory.CreateDirectory(cacheDir);
				} catch (Exception e) {
					Log.Error("couldn't create directory '{0}', Error: {1}", cacheDir, e.Message);
				}
				// The file is keyed by RemoteId and not by URL, so a fresh file is reused for this
				// contact whatever URL is passed. RemoteId ext101 gives ext101_photo.
				string cachePath = string.Format("{0}\\{1}_photo", cacheDir, PhotoFileName(contact.RemoteId));
				var doload = true;
				var cachePhotoAvailable = File.Exists(cachePath);
				if (cachePhotoAvailable) {
					DateTime modified = File.GetLastWriteTime(cachePath);
					// With the default 86400 s, a file written 7200 s ago is reused, while one
					// written 90000 s ago is deleted and fetched again.
					var td = DateTime.Now - modified;
					if (td.TotalSeconds < refreshTimeout) {
						// recent cache file
						Log.Debug("cached photo is OK");
						doload = false;
					} else {
						// old cache file; redownload
						Log.Warning("cached photo is too old ({0})", td.ToString());
						File.Delete(cachePath);
					}
				}

				byte[] photoData = null;
				try {
					if (cachePhotoAvailable && !doload) {
						photoData = File.ReadAllBytes(cachePath);
						Log.Information("loaded photo from cache: {0}...", cachePath);
					} else {
						Log.Information("downloading photo '{0}' for contact {1}", url, contact.RemoteId);
						// This ServicePointManager setting is process-wide, so it also applies to
						// every later WebClient or HttpWebRequest call in the program.
						ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
						using (var client = new System.Net.WebClient()) {
							photoData = client.DownloadData(url);
						}
						Directory.CreateDirectory(Path.GetDirectoryName(cacheDir));
						File.WriteAllBytes(cachePath, photoData);
						Log.Information("loaded photo from web: '{0}' ({1} KB) -> '{2}'", url, photoData.Count() / 1024, cachePath);
					}
				} catch (Exception ex) {
					Log.Error("couldn't download photo, exception: {0}", ex.Message);
				}

				// copy image data to COM stream
				if (photoData != null&& photoData.Length > 0) {
					IntPtr ip = Marshal.AllocHGlobal(photoData.Length);
					Marshal.Copy(photoData, 0, ip, photoData.Length);
					IStream stream;
					WinAPI.CreateStreamOnHGlobal(ip, true, out stream);
					Log.Debug("Setting Photo stream ({0} bytes)", photoData.Length);
					contact.PhotoStream = stream;
				} else {
					Log.Debug("[Contact {0}] Resetting Photo stream", contact.Index);
					// Clearing PhotoUrl makes the next UpdateIMContact see a mismatch with the
					// remote picture and drop the stream.
					contact.PhotoUrl = null;
				}
				contact.RaiseContactInformationChanged(false, false, false, true, false, false, false, false);
			}
			System.Windows.Forms.Application.DoEvents();
		}

		/// <summary>
		/// Replaces each character that Windows forbids in file names with '_'. For example,
		/// "a/b:c" becomes "a_b_c".
		/// </summary>
		private static string PhotoFileName(string remoteId) {
			var invalid = Path.GetInvalidFileNameChars();
			var chars = remoteId.ToCharArray();
			for (var i = 0; i < chars.Length; i++) {
				if (invalid.Contains(chars[i])) {
					chars[i] = '_';
				}
			}
			return new string(chars);
		}

		/// <summary>
		/// Contacts handled by UpdateIMContactTeams have RemoteId cleared, so they return here
		/// without a download. Each call starts its own background thread, which does not keep the
		/// process alive and waits on DownloadPhotoLock. PhotoUrl is read when that thread runs,
		/// not at the time of this call.
		/// </summary>
		public static void DownloadPhotoAsync(IMContact contact) {
			if (contact.RemoteId == null) {
				return;
			}
			var showPhoto = false;
			Settings.Visit((settings) => {
				showPhoto = settings.ShowPhoto;
			});
			if (!showPhoto) {
				return;
			}
			Thread thread = new Thread(() => {
				DownloadPhoto(contact, contact.PhotoUrl);
			});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Clears the remote state first, so a missing, stale, unreadable or invalid file leaves no
		/// remote contacts. The domain captured here is normally still current, so the SelectDomain
		/// inside SetRemoteData returns at once instead of loading again.
		/// </summary>
		private static void LoadRemoteCache() {
			string domain;
			string path;
			lock (ContactsLock) {
				domain = Domain;
			}
			lock (ContactsLock) {
				RemoteContactsLookup.Clear();
				RemoteContacts.Clear();
			}
			path = Util.GetCacheDirectory(domain) + "\\contacts-remote.json";
			Serilog.Log.Debug("reading remote cache from {0}...", path);
			string lastDomain = "";
			int cacheRefreshTimeout = 86400;
			Settings.Visit((settings) => {
				lastDomain = settings.LastDomain;
				cacheRefreshTimeout = settings.CacheRefreshTimeout;
			});
			if (!File.Exists(path)) {
				return;
			}

			DateTime modified = File.GetLastWriteTime(path);
			// With the default 86400 s, a file 90000 s old is deleted and nothing is loaded.
			if ((DateTime.Now - modified).TotalSeconds > cacheRefreshTimeout) {
				Serilog.Log.Warning("cache file {0} is too old", path);
				try {
					File.Delete(path);
				} catch (Exception e) {
					Serilog.Log.Error("Couldn't delete remote cache file '{0}: {1}'", path, e.Message);
				}
				return;
			}

			RemoteContactCache contactCache = null;
			try {
				string data = null;
				lock (ContactsLock) {
					data = File.ReadAllText(path, System.Text.Encoding.UTF8);
				}
				contactCache = JsonConvert.DeserializeObject<RemoteContactCache>(data);
			} catch (Exception e) {
				Serilog.Log.Error("couldn't deserialize remote contact cache, exception: {0}", e.Message);
				return;
			}
			if (contactCache == null || contactCache.Items == null) {
				Serilog.Log.Error("invalid cache file {0}", path);
				return;
			}

			// SetRemoteData normalizes the contacts, rebuilds the lookup, updates IM contacts and
			// rewrites this same file.
			SetRemoteData(domain, contactCache.Items);
			// SetRemoteData saves the cache again; its age stays that of the loaded data.
			File.SetLastWriteTime(path, modified);
		}

		/// <summary>
		/// Snapshots the remote contacts under the lock and writes them as indented JSON to
		/// contacts-remote.json in the current domain's cache directory. Errors are logged, not
		/// thrown.
		/// </summary>
		private static void SaveRemoteCache() {
			string cacheDir = null;
			lock (ContactsLock) {
				cacheDir = Util.GetCacheDirectory(Domain);
			}
			string path = cacheDir + "\\contacts-remote.json";
			Serilog.Log.Debug("writing remote cache to {0}...", path);
			try {
				Directory.CreateDirectory(cacheDir);
			} catch (Exception e) {
				Serilog.Log.Error("couldn't create directory {0}, exception: {1}", cacheDir, e.Message);
			}
			RemoteContactCache cache = new RemoteContactCache();
			lock (ContactsLock) {
				cache.Items = new List<Collaboration.Contact>();
				foreach (var entry in RemoteContacts.Values.ToList()) {
					cache.Items.Add(entry.Data);
				}
			}
			try {
				lock (ContactsLock) {
					File.WriteAllText(path, JsonConvert.SerializeObject(cache, Formatting.Indented));
				}
			} catch (Exception e) {
				Serilog.Log.Error("couldn't serialize remote contact cache, exception: {0}", e.Message);
			}
		}

		/// <summary>
		/// Loads the local contact cache, which is not per domain, with the same age rule as the
		/// remote cache. SetLocalData neither saves the file nor touches IM contacts, so the file
		/// keeps its age.
		/// </summary>
		private static void LoadLocalCache() {
			string path;
			lock (ContactsLock) {
				LocalContactsLookup.Clear();
				LocalContacts.Clear();
			}
			path = Util.GetCachePath() + "contacts-local.json";
			Serilog.Log.Debug("reading local cache from {0}...", path);
			int cacheRefreshTimeout = 86400;
			Settings.Visit((settings) => {
				cacheRefreshTimeout = settings.CacheRefreshTimeout;
			});
			if (!File.Exists(path)) {
				return;
			}

			DateTime modified = File.GetLastWriteTime(path);
			if ((DateTime.Now - modified).TotalSeconds > cacheRefreshTimeout) {
				Serilog.Log.Warning("cache file {0} is too old", path);
				File.Delete(path);
				return;
			}

			LocalContactCache contactCache = null;
			try {
				string data = null;
				lock (ContactsLock) {
					data = File.ReadAllText(path, System.Text.Encoding.UTF8);
				}
				contactCache = JsonConvert.DeserializeObject<LocalContactCache>(data);
			} catch (Exception e) {
				Serilog.Log.Error("couldn't deserialize local contact cache, exception: {0}", e.Message);
				return;
			}
			if (contactCache == null || contactCache.Items == null) {
				Serilog.Log.Error("invalid cache file {0}", path);
				return;
			}

			SetLocalData(contactCache.Items);
		}

		/// <summary>
		/// Writes the local contacts snapshot under the program's home cache folder. Directory
		/// creation errors are logged, and writing is still tried.
		/// </summary>
		private static void SaveLocalCache() {
			string cacheDir = Util.GetHomePath() + "cache";
			string path = cacheDir + "\\contacts-local.json";
			Serilog.Log.Debug("writing local cache to {0}...", path);
			if (!Directory.Exists(cacheDir)) {
				try {
					Directory.CreateDirectory(cacheDir);
				} catch (Exception e) {
					Serilog.Log.Error("couldn't create directory {0}, exception: {1}", cacheDir, e.Message);
				}
			}
			LocalContactCache cache = new LocalContactCache();
			lock (ContactsLock) {
				cache.Items = new List<Outlook.Contact>();
				foreach (var entry in LocalContacts.Values.ToList()) {
					cache.Items.Add(entry.Data);
				}
			}
			try {
				lock (ContactsLock) {
					File.WriteAllText(path, JsonConvert.SerializeObject(cache, Formatting.Indented));
				}
			} catch (Exception e) {
				Serilog.Log.Error("couldn't serialize local contact cache, exception: {0}", e.Message);
			}
		}

		/// <summary>
		/// Comparing and assigning under the lock lets only one of two racing callers switch to the
		/// same domain. Domain must be set before LoadRemoteCache, which reads it to pick the file.
		/// The new choice is persisted as LastDomain.
		/// </summary>
		public static void SelectDomain(string domain) {
			lock (ContactsLock) {
				if (domain == Domain) {
					return;
				}
				Domain = domain;
			}
			Serilog.Log.Debug("switching domain to '{0}'", domain);
			Settings.Visit((settings) => {
				settings.LastDomain = domain;
			});
			Settings.Save();
			LoadRemoteCache();
			UpdateIMData();
		}

		/// <summary>
		/// Deletes the domain's cache file, then clears the in-memory remote data only if Domain is
		/// still the same. Data of a domain switched to in the meantime is therefore kept. IM
		/// contacts keep their last values.
		/// </summary>
		public static void ClearRemoteData() {
			string origDomain;
			lock (ContactsLock) {
				origDomain = Domain;
			}
			string path = Util.GetCacheDirectory(origDomain);
			try {
				File.Delete(path + "/contacts-remote.json");
			} catch (Exception) { // ignore deletion errors
			}

			lock (ContactsLock) {
				if (origDomain == Domain) {
					RemoteContactsLookup.Clear();
					RemoteContacts.Clear();
				}
			}
		}

		public static void ClearLocalData() {
			File.Delete(Util.GetCachePath() + "contacts-local.json");
			lock (ContactsLock) {
				LocalContactsLookup.Clear();
				LocalContacts.Clear();
			}
		}

		/// <summary>
		/// Returns the IM contact for an exact key string or creates one. A key with '@' becomes
		/// "sip:" plus the key, and any other key such as "101" gets the fixed host appended after
		/// '@'.
		/// </summary>
		public static IMContact LookupIMData(string lookup) {
			IMContact im = null;
			lock (ContactsLock) {
				if (IMContacts.ContainsKey(lookup)) {
					return IMContacts[lookup];
				}

				im = new IMContact();
				if (!lookup.Contains('@')) {
					im.Uri = string.Format("sip:{0}@talrira.com", lookup);
				} else {
					im.Uri = string.Format("sip:{0}", lookup);
				}
				im.IMAddress = lookup;
				im.ExtPhone = lookup;
				im.RemoteId = lookup;

				IMContacts[lookup] = im;
				Log.Verbose("added new Im contact ({0}) '{1}'", im.Index, im.Uri);

				// update with remote data if available
				var tracedLookups = new List<string>();
				tracedLookups.Add(lookup);
				// Only the first remote Id is used when the key is ambiguous. The literal key
				// "@self" is never added to or removed from the MsTeams lookups.
				if (RemoteContactsLookup.ContainsKey(lookup) && RemoteContactsLookup[lookup].Count > 0) {
					var remoteId = RemoteContactsLookup[lookup][0];
					var remote = RemoteContacts[remoteId];
					UpdateIMContact(im, remote);
					if (lookup.Contains('@') && lookup != "@self") {
						MsTeams.RemoveLookups(tracedLookups);
					}

				} else {
					im.IsFromTeams = true;
					// This null reset clears the ExtPhone and RemoteId just set from the key,
					// keeping Uri and IMAddress.
					UpdateIMContactTeams(im, null);
					if (lookup.Contains('@') && lookup != "@self") {
						MsTeams.AddLookups(tracedLookups);
					}
				}
			}
			return im;
		}

		/// <summary>
		/// Trims and lower-cases every email and phone, drops empty ones, and returns null when
		/// none remain. Otherwise it returns the first local contact found for any key, taking the
		/// first Id of an ambiguous entry, which is the contact that RefreshLocalLookup met first.
		/// </summary>
		public static LocalContact GetLocalContact(ContactLookupData lookupData) {
			var unkeyedLookups = new HashSet<string>();
			foreach (var x in lookupData.Emails) {
				var lookup = x.Trim().ToLower();
				if (lookup.Length > 0) {
					unkeyedLookups.Add(lookup);
				}
			}
			foreach (var x in lookupData.Phones) {
				var lookup = x.Trim().ToLower();
				if (lookup.Length > 0) {
					unkeyedLookups.Add(lookup);
				}
			}
			if (unkeyedLookups.Count == 0) {
				return null;
			} 
			
			lock (ContactsLock) {
				foreach (var lookup in unkeyedLookups) {
					if (lookup.Trim().Length > 0 && LocalContactsLookup.ContainsKey(lookup)) {
						var keys = LocalContactsLookup[lookup];
						if (keys == null || keys.Count == 0) {
							Serilog.Log.Warning("no local contacts for lookup entry {0}", lookup);
						} else {
							if (keys.Count > 1) {
								Serilog.Log.Warning("multiple local contacts for lookup entry {0}", lookup);
							}
							var key = keys[0];
							return LocalContacts[key];
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The user's Host doubles as the remote contact domain. A user on another host therefore
		/// causes that host's cache to load before the fields are copied.
		/// </summary>
		public static void SetUserData(CollaborationUser data) {
			Serilog.Log.Information("setting collaboration data for user " + data.Extension + "@" + data.Host);
			SelectDomain(data.Host);
			lock (ContactsLock) {
				UserData.Host = data.Host;
				UserData.Name = data.Name;
				UserData.Extension = data.Extension;
				UserData.Language = data.Language;
				UserData.License = data.License;
				UserData.IsConferenceApiSupported = data.IsConferenceApiSupported;
				UserData.App = data.App;
			}
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the stored user data.
		/// </summary>
		public static CollaborationUser GetUserData() {
			CollaborationUser resp = new CollaborationUser();
			lock (ContactsLock) {
				resp.Host = UserData.Host;
				resp.Name = UserData.Name;
				resp.Extension = UserData.Extension;
				resp.Language = UserData.Language;
				resp.License = UserData.License;
				resp.IsConferenceApiSupported = UserData.IsConferenceApiSupported;
				resp.App = UserData.App;
			}
			return resp;
		}

		/// <summary>
		/// Normalizes outside the lock, then switches domain. A new domain first loads its cache,
		/// and the incoming contacts merge on top of it. Contacts are never removed here. Each Id
		/// is overwritten with "ext" plus the extension, so "101" becomes ext101 and two contacts
		/// sharing an extension collapse to the later one.
		/// </summary>
		public static void SetRemoteData(string domain, List<Collaboration.Contact> data) {
			foreach (var x in data) {
				x.Normalize();
			}
			SelectDomain(domain);
			lock (ContactsLock) {
				foreach (var x in data) {
					x.Id = "ext" + x.Extension;
					RemoteContacts[x.Id] = new RemoteContact { Data = x };
				}
			}
			// The lookup is rebuilt so later LookupIMData calls find the new keys. UpdateIMData
			// then refreshes existing IM contacts, and the cache is saved last.
			RefreshRemoteLookup();
			UpdateIMData();
			SaveRemoteCache();
		}

		/// <summary>
		/// Merges local contacts by Id and rebuilds the local lookup. It does not update IM
		/// contacts or save the cache; those stay as they were until UpdateIMData or SaveLocalCache
		/// runs.
		/// </summary>
		public static void SetLocalData(List<Outlook.Contact> data) {
			Log.Information(string.Format("Setting {0} local contacts", data.Count));
			lock (ContactsLock) {
				foreach (var x in data) {
					if (x == null || string.IsNullOrEmpty(x.Id)) {
						continue;
					}
					x.Normalize();
					LocalContacts[x.Id] = new LocalContact { Data = x };
				}
			}
			RefreshLocalLookup();
		}
	}
}
