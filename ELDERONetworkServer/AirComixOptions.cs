/*
 * Loads the server settings from a JSON file in the per-user application-data folder, creating the
 * folder if it is absent, and Save writes every setting back to that file. FromFile sets the
 * static FilePath, and Save writes to that path. If the stored pin, token and check value are
 * missing or don't match, FromFile makes a new set and saves it at once. All other settings are
 * plain backing fields that Json.NET reads and writes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ELDERO.Network.Server
{
    public class AirComixOptions
    {
        public const string FileName = "AirComixServer.config";
        public static string FilePath;

		public AirComixOptions(){

		}

		public static AirComixOptions FromFile(){

			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AirComixServer");
			if(!Directory.Exists(folder)){
				Directory.CreateDirectory(folder);
			}

            FilePath = Path.Combine(folder, FileName);



            AirComixOptions options = null;
			if(File.Exists(FilePath)){
				string content = File.ReadAllText(FilePath); 
				// A file holding the JSON literal null deserializes to null, so a default instance
				// is used instead.
				options = JsonConvert.DeserializeObject<AirComixOptions>(content) ?? new AirComixOptions();
			}else{
				options = new AirComixOptions();
			}

			// A new pin, token and check value are made whenever any of them is empty or they
			// don't match. They are saved at once, so the next load keeps them.
			if (!options.PinNumberReady())
			{
				options.PinNumber = CreatePinNumber();

				using (var rijn = new System.Security.Cryptography.RijndaelManaged())
				{
					// A new RijndaelManaged instance starts with a random key, so this gives a
					// random token.
					options.Token = Convert.ToBase64String(rijn.Key);
				}

				options.DoNetEdit = Convert.ToBase64String(Encoding.ASCII.GetBytes(options.PinNumber + options.Token));
				options.Save();
			}

			return options;
		}

		public static string CreatePinNumber()
		{
			string uid = Guid.NewGuid().ToString();
			int hash = uid.GetHashCode();

			// The hash is widened to long so that negating int.MinValue cannot overflow. The
			// result always has ten digits. For example, hash -5 gives 5 + 2147483647 + 1111111111
			// = 3258594763, and the full range runs from 1111111111 to 5406078406.
			long pinNumber = hash;
			if (pinNumber < 0)
			{
				pinNumber = -pinNumber;
				pinNumber += int.MaxValue;
			}

			pinNumber += 1111111111;

			return pinNumber.ToString();
		}

		private bool allowDownload = true;
		public bool AllowDownload{
			get{
				return allowDownload;
			}
			set{
				allowDownload = value;
			}
		}

		private int port = 31257;
        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        private string password;
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
            }
        }

		private List<string> sharedFolders = new List<string>();
		/// <summary>
		/// Duplicate paths are kept, and RemoveSharedFolder drops only the first match.
		/// </summary>
		public void AddSharedFolder(string path){
			sharedFolders.Add(path);
		}

		public void RemoveSharedFolder(string path){
			sharedFolders.Remove(path);
		}

		/// <summary>
		/// This property has no setter, so on load Json.NET fills the existing list through the
		/// getter.
		/// </summary>
		public List<string> SharedFolders{
			get{
				return sharedFolders;
			}
		}

		private bool log = false;
        public bool Log
        {
            get
            {
                return log;
            }
            set
            {
                log = value;
            }
        }

		private string doNotEdit;
        public string DoNetEdit
        {
            get
            {
                return doNotEdit;
            }
            set
            {
                doNotEdit = value;
            }
        }

		private int optionsVersion = 1;
        public int OptionsVersion
        {
            get{
                return optionsVersion;
            }
        }

		private string pinNumber;
		public string PinNumber
		{
			get
			{
				return pinNumber;
			}
			set
			{
				pinNumber = value;
			}
		}

		private string token;
		public string Token
		{
			get
			{
				return token;
			}
			set
			{
				token = value;
			}
		}

		public void Save()
        {

			string content = JsonConvert.SerializeObject(this);

            File.WriteAllText(FilePath, content);

        }

		internal bool PinNumberReady()
		{
			if (string.IsNullOrEmpty(pinNumber)
				||
				string.IsNullOrEmpty(token)
				||
				string.IsNullOrEmpty(doNotEdit)){
				return false;
			}

			// This must use the same formula as FromFile, or every load will make a new pin.
			string hash = Convert.ToBase64String(Encoding.ASCII.GetBytes(pinNumber + token));
			return hash == doNotEdit;
		}
	}
}
