/*
 * Resolves dotted key paths to strings in a JSON resource tree and caches each result. A read lock
 * serves cache hits. A miss takes the write lock, checks the cache again, walks the tree and
 * stores the value, so concurrent callers resolve a path once. Culture and Translated are only
 * held for callers.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace CyviRel.Web.Resources {
	public class LocalizedResources {

		public CultureInfo Culture { get; private set; }

		/// <summary>
		/// Cache to store values to be returned
		/// </summary>
		private Dictionary<string, string> StringCache { get; set; }

		public JObject TranslatedResources { get; private set; }

		/// <summary>
		/// Guards StringCache, since Dictionary is not safe for concurrent writes; every lookup and
		/// add goes through this lock.
		/// </summary>
		private ReaderWriterLockSlim m_cacheLock = new ReaderWriterLockSlim();
		public bool Translated { get; private set; }

		public LocalizedResources(CultureInfo culture, JObject translatedResources, bool translatedUICulture) {
			this.StringCache = new Dictionary<string, string>();
			this.Culture = culture;
			this.TranslatedResources = translatedResources;
			this.Translated = translatedUICulture;
		}

		public string GetString(string path) {
			string s = null;

			try {
				this.m_cacheLock.EnterReadLock();

				// If StringCache has the value already, return it to the caller.
				this.StringCache.TryGetValue(path, out s);
			}
			finally {
				this.m_cacheLock.ExitReadLock();
			}

			// Couldn't get the string from cache. Resolve it under the write lock.
			if (null == s) {
				try {
					this.m_cacheLock.EnterWriteLock();
					
					// Double-checked locking.
					if (!this.StringCache.TryGetValue(path, out s)) {
						try {
							// For "Menu.Home.Title", the keys Menu and Home select nested objects
							// and Title selects the leaf value.
							IEnumerable<string> paths = path.Split('.');
							JToken resource = this.TranslatedResources;

							foreach (string searchItem in paths) {
								// A missing key leaves resource null, so the next step or the leaf
								// read throws NullReferenceException, and a non-object midway
								// throws InvalidCastException.
								var obj = (JObject) resource;
								obj.TryGetValue(searchItem, out resource);
							}

							var v = (JValue) resource;
							// A leaf holding a non-string value, such as a number, also fails this
							// cast and becomes ArgumentException.
							s = (string) v.Value;
							StringCache.Add(path, s);
						}
						catch (NullReferenceException ex) {
							throw new ArgumentException(string.Format("Bad path: {0}", path), "path", ex);
						}
						catch (System.FieldAccessException ex) {
							throw new ArgumentException(string.Format("Bad path: {0}", path), "path", ex);
						}
						catch (System.MemberAccessException ex) {
							throw new ArgumentException(string.Format("Bad path: {0}", path), "path", ex);
						}
						catch (System.InvalidCastException ex) {
							throw new ArgumentException(string.Format("Bad path: {0}", path), "path", ex);
						}
						
					}
				}
				finally {
					this.m_cacheLock.ExitWriteLock();
				}
			}
			return s;
		}
	}
}
