using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;
using System.Drawing;
using System.IO.Compression;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Collections.Concurrent;

namespace ELDERO.Network.Server
{
    /// <summary>
    /// HTTP server for the reader app; every request is answered through AirComixResponder.
    /// </summary>
    public class AirComixServer : HttpServer102
    {
        public const string PageCounter = "Page";
        private static char[] PathSeparatorArray = new[] { '/', '\\' };

        private string welcomeMessage;
        private AirComixOptions options = AirComixOptions.FromFile();

        public class AirComixFolder
        {
            public List<string> Directories = new List<string>();
            public List<string> Files = new List<string>();
        }

        Dictionary<string, string> supportedImageTable = new Dictionary<string, string>();
        Dictionary<string, string> supportedZipTable = new Dictionary<string, string>();

        public AirComixServer()
        {
            supportedImageTable.Add(".jpg", "image/jpeg");
            supportedImageTable.Add(".jpeg", "image/jpeg");
            supportedImageTable.Add(".bmp", "image/bmp");
            supportedImageTable.Add(".gif", "image/gif");
            supportedImageTable.Add(".tif", "image/tiff");
            supportedImageTable.Add(".tiff", "image/tiff");
            supportedImageTable.Add(".png", "image/png");

            supportedZipTable.Add(".cbz", "zip");
            supportedZipTable.Add(".zip", "zip");
            supportedZipTable.Add(".rar", "rar");
            supportedZipTable.Add(".cbr", "rar");
            supportedZipTable.Add(".7zip", "7zip");
            supportedZipTable.Add(".tar", "tar");
            supportedZipTable.Add(".gzip", "gzip");
            supportedZipTable.Add(".bzip2", "bzip2");

			//20150218 Limit thread not to collapse on iPhone 4s.
			ClientBufferSize = 16 * 1000000; //use 16M for thumbnail cache.
			// One pooled client and a 16 MB buffer keep concurrent work low for small phones.
			ClientPoolSize = 1;
			LimitConcurrentClient = false;

			Counter102.AddCounter(PageCounter);

			if(options.Log){
				Logger102.UseDailyLogFile(Directory.GetCurrentDirectory());
			}

			// Set the method that will handle requests, we must remember this method contain try-catch exception handler
			// as we don't want to shut down the server if there is an unhandled exception. Running the server in
			// a delegate will run the code in a background thread which is the way you normal want to operate
			SetResponder(Responder);
        }

		public long TotalPages
		{
			get
			{
                return Counter102.GetValue(PageCounter);
			}
		}

		public double PagePerHour{
			get{
				if (ElapsedHours==0) return 0;
				return TotalPages / ElapsedHours;
			}
		}

		public double TotalMega
		{
			get
			{
                return Counter102.GetValue(CounterNames.WriteByte) / 1000000.0;
			}
		}

		public double MegaPerHour
		{
			get
			{
                if (ElapsedHours == 0) return 0;
				return TotalMega / ElapsedHours;
			}
		}

		/// <summary>
		/// Rejects a credential pair containing extra colons, since the split must give exactly
		/// user and password.
		/// </summary>
		private bool CheckBasicAuth(HttpClient102 client, string user, string password)
		{
			string auth;

			if (client.HeaderValues.TryGetValue("Authorization", out auth) && auth.StartsWith("Basic "))
			{
                string basicCredentials = auth.Substring(6);
                var codedBytes = Convert.FromBase64String(basicCredentials);
                var pair = Encoding.Default.GetString(codedBytes);

                var components = pair.Split(':');
                if (components.Length != 2){
                    return false;
                }

				return components[0] == user && components[1] == password;
			}

			// No authentication header so return nothing
			return false;
		}

		// Convert request url to absolute path of the root directory.
		private string AbsolutePathFromRequestUrl(string URL)
		{
			// client requesting root directory
			if (URL.Length == 0 || URL == "/") return string.Empty;

			// create path list from url
			var paths = PathComponent(URL);

			// a path may not step out of the shared folder it names
			if (paths.Any(p => p.Trim('.', ' ').Length == 0)) return null;

			// get index for a path in the list, if we didn't find then return nothing
			var rootName = paths[0];

			// "Name.thm" as the first component asks for the thumbnail of a whole shared folder;
			// deeper thumbnail paths fall through to the general mapping.
			if (rootName.EndsWith(".thm"))
			{
				rootName = rootName.Remove(rootName.Length - 4);
				var thumIdx = RootNameList.IndexOf(rootName);
				if (thumIdx == -1) return null;

				return SharedFolders[thumIdx] + ".thm";
			}

			// return nothing if we can not getting absolute path
			var index = RootNameList.IndexOf(rootName);
			if (index == -1) return null;

			// The first component is the folder's last path segment; if two shared folders end in
			// the same name, only the first is reachable.
			paths[0] = SharedFolders[index];

			return String.Join("/",paths);
		}

		private string WelcomeMessage
		{
			get
			{
				if (welcomeMessage == null)
				{
					welcomeMessage = string.Format(
						"{0}" + "\r\n" +
						"allowDownload={1}" + "\r\n" +
						"autoResizing={2}" + "\r\n" +
						"minVersion=1.3" + "\r\n" +
						"supportJson=True",
                        "Hello!",
						this.AllowDownload,
						false
					);
				}

				return welcomeMessage;
			}
		}

		private string[] PathComponent(string path)
		{
			return path.Split(PathSeparatorArray, StringSplitOptions.RemoveEmptyEntries);
		}

		private string GetLastPathComponent(string path)
		{
			return PathComponent(path).Last();
		}

		List<string> rootNameList;
		/// <summary>
		/// Cached; AddSharedFolder and RemoveSharedFolder reset it so indexes stay aligned with
		/// SharedFolders.
		/// </summary>
		private List<string> RootNameList
		{
			get
			{
				// Filled aside and stored whole, so a request on another thread never sees a part-filled list.
				var names = rootNameList;
				if (names == null)
				{
					names = new List<string>();
					var folders = new List<string>(SharedFolders);
					foreach (var path in folders)
					{
						var lastPath = GetLastPathComponent(path);
						names.Add(lastPath);
					}
					rootNameList = names;
				}

				return names;
			}
		}

		/// <summary>
		/// HTTP Client request responder
		/// </summary>
		private bool AirComixResponder(HttpClient102 client)
		{
            try
            {

                // Password is never null here, so an empty one disables authentication.
                if (Password.Length > 0 && !CheckBasicAuth(client, "AirComix", Password))
                {
                    return client.Response(401);
                }

                // If they are requesting the welcome page then send it
                if (client.RequestUrl == "/welcome.102"){
                    return client.Response(WelcomeMessage);
                }

                // Thumbnails are cached by raw request URL and served before path resolution;
                // entries are never evicted.
                if (thumbnailCache.ContainsKey(client.RequestUrl))
                {
                    return client.ResponseBinary(thumbnailCache[client.RequestUrl]);
                }

                // Get absolute path on the request
                string absolutePath = AbsolutePathFromRequestUrl(client.RequestUrl);

                // If the path can not be resolved then there is nothing to send
                if (absolutePath == null)
                {
                    return client.Response(204);
                }

				bool isJsonRequest = false;
				if (client.GetValues.ContainsKey("json"))
				{
					isJsonRequest = true;
				}

				// Client requesting root directory
				if (absolutePath == string.Empty)
				{
					return client.Response(MakeRootList(isJsonRequest));
				}

                // Checked before the image test, so "x.jpg.thm" yields a thumbnail rather than the
                // image.
                if (absolutePath.EndsWith(".thm")){
                    return SendThumbnailResponse(client, absolutePath);
                }

                // If the file is a direct file (jpg, png) then send it
                if (IsImageFile(absolutePath)){
                    return SendImageResponse(client, absolutePath);
                }

                // If the file is a directory send list.json
                if (Directory.Exists(absolutePath)){
                    return client.Response(MakeList(absolutePath, isJsonRequest));
                }

                // if this is a zip file then we should unzip it and send it.
                if (IsZippedFolder(absolutePath))
                {
					string zipList = MakeZipList(absolutePath, isJsonRequest);
					if (zipList==null) return client.Response(204);

					return client.Response(zipList);
                }

                // We can't figure out what type of target this is
                return client.Response(204);

            }
            catch (Exception)
            {
                // Returning false makes Responder close the connection instead of sending an error
                // status.
                return false;
            }

		}

		private void Responder(HttpClient102 client)
        {
			if(options.Log){
				string line = string.Format("{0}\t{1}", client.RemoteIPAddress, client.RequestUrl);
				Logger102.WriteLine(line);
			}

			if (!AirComixResponder(client))
			{
				client.Close();
			}
        }

        //
        // make list when client request AirComixServer URL
        //
        private string MakeRootList(bool json){
            if (!json)
            {
                return String.Join("\n", RootNameList) + "\n";
            }
            else
            {
                return JsonConvert.SerializeObject(new AirComixFolder { Directories = RootNameList });
            }
		}

		/// <summary>
		/// Lists the entries of an archive, or of a folder inside it, as immediate subfolders first
		/// and then images. Returns null on empty or unreadable archives, which the caller turns
		/// into 204.
		/// </summary>
		private string MakeZipList(string absolutePath, bool json)
		{
			try
			{
				string zippedFileName = GetZippedFileName(absolutePath);
				string zipFileName = GetZipFileName(absolutePath);

				List<string> directories = new List<string>();
				List<string> files = new List<string>();
				using (var archive = ArchiveFactory.Open(zipFileName))
				{
					if (archive == null) return null;
					if (archive.TotalSize == 0) return null;

					foreach (var entry in archive.Entries)
					{
						string path = entry.Key;

						//Remove folder from list
						if (zippedFileName.Length > 0)
						{
							if (!path.StartsWith(zippedFileName)){
								continue;
							}

							path = path.Remove(0, zippedFileName.Length);
							// Skips entries that merely share a name prefix, e.g. "ch1" must not
							// match "ch10/p.jpg".
							if (path.Length == 0 || (path[0] != PathSeparatorArray[0] && path[0] != PathSeparatorArray[1])){
								continue;
							}
						}

						// Deeper entries only contribute their first folder, so each subfolder is
						// listed once.
						var paths = PathComponent(path);
						if(paths.Length > 1){
							var dirName = paths[0];
							if(!directories.Contains(dirName) && dirName!="/"){
								directories.Add(dirName);
							}
							continue;
						}else if(paths.Length == 1){
							path = paths[0];
						}

						if (IsImageFile(path))
						{
							files.Add(path);
						}
					}
				}

				if(!json){
					StringBuilder sb = new StringBuilder();
					foreach (var dir in directories)
					{
						sb.AppendFormat("{0}\n", dir);
					}
					foreach (var file in files)
					{
						sb.AppendFormat("{0}\n", file);
					}
					return sb.ToString();
				}else{
					return JsonConvert.SerializeObject(new { Directories = directories, Files = files });
				}
			}catch(Exception){
				return null;
			}


		}

		//
        // zip filter
        //
        private bool IsZipFile(string path)
        {
            var fileExt = Path.GetExtension(path).ToLower();
            return supportedZipTable.ContainsKey(fileExt);
        }

		//
		// zipped file determination
		//
		private bool IsZippedFile(string filePath){
			foreach(var ext in supportedZipTable.Keys){
				var target = string.Format("{0}/", ext);
				int position = filePath.LastIndexOf(target, StringComparison.CurrentCultureIgnoreCase);
				if(position != -1)
				{
					return true;
				}

			}

			return false;
		}

		private bool IsZippedFolder(string path){
			if(IsZipFile(path)){
				return true;
			}

			if(IsZippedFile(path)){
				return true;
			}

			return false;
		}

		//
		// Image filter
		//
		private bool IsImageFile(string path){
			var fileExt = Path.GetExtension(path).ToLower();
			return supportedImageTable.ContainsKey(fileExt);
		}

        //
        // Get zip file name from absolute path
        //
        string GetZipFileName(string filePath)
        {
            int position = -1;
            int extLength = 0;
            // Takes the first matching extension in table order, not the right-most occurrence
            // across all extensions.
            foreach (var ext in supportedZipTable.Keys)
            {
                var target = string.Format("{0}/", ext);
                position = filePath.LastIndexOf(target, StringComparison.CurrentCultureIgnoreCase);
                if (position != -1)
                {
                    extLength = ext.Length;
                    break;
                }
            }

            if (position == -1)
            {
                return filePath;
            }

            // Example: "C:/b/vol.cbz/ch1/p.jpg" gives "C:/b/vol.cbz".
            return filePath.Remove(position + extLength);
        }

		string GetZippedFileName(string filePath){
			int position = -1;
			int extLength = 0;
			foreach (var ext in supportedZipTable.Keys)
			{
				var target = string.Format("{0}/", ext);
				position = filePath.LastIndexOf(target, StringComparison.CurrentCultureIgnoreCase);
				if (position != -1)
				{
					extLength = ext.Length;
					break;
				}
			}

			if (position == -1)
			{
				return string.Empty;
			}

			// Same example gives "ch1/p.jpg"; empty when the path is not inside an archive.
			return filePath.Substring(position + extLength + 1); //".ext".Length + '/'.Length
		}

		//
        // make list when client request normal folder 
        //
        private string MakeList(string absolutePath, bool json){
			var directories = new List<string>();
			var files = new List<string>();

			string[] dirs = Directory.GetDirectories(absolutePath);
			foreach (string dir in dirs)
			{
				directories.Add(Path.GetFileName(dir));
			}

			var filepaths = Directory.EnumerateFiles(absolutePath, "*.*", SearchOption.TopDirectoryOnly);
			foreach(var fp in filepaths)
			{
				if (IsZipFile(fp))
				{
					directories.Add(Path.GetFileName(fp));
				}
				else if (IsImageFile(fp))
				{
					files.Add(Path.GetFileName(fp));
				}
			}

			if(!json){
				StringBuilder sb = new StringBuilder();
				foreach (var dir in directories)
				{
					sb.AppendFormat("{0}\n", dir);
				}
				foreach (var file in files)
				{
					sb.AppendFormat("{0}\n", file);
				}
				return sb.ToString();
			}else{
				return JsonConvert.SerializeObject(new { Directories = directories, Files = files });
			}
        }

		/// <summary>
		/// Return unzipped stream from zip file or file path. If there were stream. The 
		/// stream could be too big for memory. So careful handling.
		/// </summary>
		private MemoryStream GetUnzippedStream(string absolutePath)
		{
			string zippedFileName = GetZippedFileName(absolutePath);
			string zipFileName = GetZipFileName(absolutePath);

			using (var archive = ArchiveFactory.Open(zipFileName))
			{
				if (archive == null) return null;

				// Entry paths are normalised to forward slashes without a leading slash to match
				// the requested inner path.
				foreach (var entry in archive.Entries)
				{
					string path = entry.Key.Replace('\\', '/').TrimStart('/');

					if (path == zippedFileName)
					{
						// MemoryStream capacity is an int, so larger entries are refused.
						if(entry.Size > int.MaxValue){
							return null;
						}

						int bytesLength = (int)entry.Size;
						var ms = new MemoryStream(bytesLength);
						entry.WriteTo(ms);
						return ms;
					}
				}
			}

			return null;
		}


		// This method returns null if image is not existed.
		private byte[] GetImageBytes(HttpClient102 client, string absolutePath)
		{
            MemoryStream ms = null;
            bool zipped = IsZippedFile(absolutePath);
			try
			{
                //1. not zipped, then read image bytes from the file 
                if (!zipped)
                {
                    return File.ReadAllBytes(absolutePath);
                }

				//2. zipped then unzip from the zipped file and return raw
				if (ms == null)
				{
					ms = this.GetUnzippedStream(absolutePath);
				}
				
				if(ms != null)
				{
					return ms.ToArray();
				}

			}
			catch (Exception)
			{
			}finally{
				if(ms!=null){
					ms.Close();
				}
			}

			return null;
		}

		//Send image response once 
		private bool SendImageResponse(HttpClient102 client, string absolutePath)
		{
			byte[] imageBytes = GetImageBytes(client, absolutePath);
			if(imageBytes != null)
			{
                Counter102.Increment(PageCounter);
				return client.ResponseBinary(imageBytes);
			}

			return client.Response(204);
		}

        // This method searching image file in the directory or zip file.
		private Image GetFirstImageOf(string thumbnailPath)
		{
            if (IsZippedFolder(thumbnailPath))
            {
                return GetFirstImageOfZipFile(thumbnailPath);
            }
            else
            {
                return GetFirstImageOfDirectory(thumbnailPath);
            }
		}

		//
		// Return first image file in the directory or zip file.
		//
		private Image GetFirstImageOfZipFile(string path){
			string zippedFileName = GetZippedFileName(path);
			string zipFileName = GetZipFileName(path);

			using (var archive = ArchiveFactory.Open(zipFileName))
			{
				//1. find image from folder
				foreach (var entry in archive.Entries)
				{
					if (entry.IsDirectory) continue;

					string filePath = entry.Key.Replace('\\', '/').TrimStart('/');
						
					//Remove folder from list
					if (zippedFileName.Length > 0)
					{
						if (!filePath.StartsWith(zippedFileName))
						{
							continue;
						}

						filePath = filePath.Remove(0, zippedFileName.Length);
					}

					var paths = PathComponent(filePath);
					if (paths.Length > 1)
					{
						continue;
					}
					else if (paths.Length == 1)
					{
						filePath = paths[0];
					}

					if (IsImageFile(filePath)){
						// Left open: an image reads its stream for as long as the image is used.
						var ms = new MemoryStream((int)entry.Size);
						entry.WriteTo(ms);
						return Image.FromStream(ms);
					}
				}

				//Use any file (e.g. no image file in the folder but file in the folder)
				foreach (var entry in archive.Entries)
				{
					if (entry.IsDirectory)
						continue;

					var filePath = entry.Key;
					if (IsImageFile(filePath))
					{
						var ms = new MemoryStream((int)entry.Size);
						entry.WriteTo(ms);
						return Image.FromStream(ms);
					}
				}
			}

			return null;
		}

		private Image GetFirstImageOfDirectory(string thumbnailPath){
			if (!Directory.Exists(thumbnailPath))
			{
				return null;
			}

			//1. find image from folder
			foreach (var thumbFile in Directory.EnumerateFiles(thumbnailPath, "*.*", SearchOption.TopDirectoryOnly))
			{
				if (IsImageFile(thumbFile)){
					return Image.FromFile(thumbFile);
				}
			}

			//2. find zipped file from folder
			foreach (var thumbFile in Directory.EnumerateFiles(thumbnailPath, "*.*", SearchOption.AllDirectories))
			{
				if (IsImageFile(thumbFile)){ 
					return Image.FromFile(thumbFile);
				}else if(IsZipFile(thumbFile)){
					return GetFirstImageOfZipFile(thumbFile);
				}
			}

			return null;
		}

		private ConcurrentDictionary<string, byte[]> thumbnailCache = new ConcurrentDictionary<string, byte[]>();
		private bool SendThumbnailResponse(HttpClient102 client, string absolutePath)
		{
            var thumbnailPath = absolutePath.Substring(0, absolutePath.Length - 4); //Remove .thm

			using (var img = GetFirstImageOf(thumbnailPath))
			{
				if (img != null){
				    Image thumb = null;
					// For landscape images, typically a two-page spread, only the right half is
					// used.
					if(img.Width > img.Height){
						using(Bitmap orgBitmap = new Bitmap(img))
						{
							using(var croppedBitmap = orgBitmap.Clone(new Rectangle(img.Width / 2, 0, img.Width / 2, img.Height), orgBitmap.PixelFormat))
							{
								// Fixed 400x400 output; aspect ratio is not preserved.
								thumb = croppedBitmap.GetThumbnailImage(400, 400, dummyCallback, IntPtr.Zero);
							}
						}
					}else{
						thumb = img.GetThumbnailImage(400, 400, dummyCallback, IntPtr.Zero);
					}

					if(thumb != null)
					{
						using(thumb)
						{
							using (var ms = new MemoryStream())
							{
								thumb.Save(ms, ImageFormat.Png);
								byte[] thumbBytes = ms.ToArray();
								thumbnailCache[client.RequestUrl] = thumbBytes;
								return client.ResponseBinary(thumbBytes);
							}
						}
					}
				}
			}

			return client.Response(204);
		}

        private bool dummyCallback()
        {
            return true;
        }

		/// <summary>
		/// Runs without being awaited. If the update and the check both fail, clearing the check
		/// value makes the next FromFile issue a new PIN.
		/// </summary>
		private async void CheckPinNumber(){
			bool pinUpdated = await AirComixServerTool.UpdatePinNumber(PinNumber, Port, options.Token);
			if(pinUpdated == false){
				bool pinChecked = await AirComixServerTool.CheckPinNumber(PinNumber, options.Token);
				if(pinChecked == false){
					options.DoNetEdit = null;
					options.Save();
				}
			}
		}

		public bool Start(){
			CheckPinNumber();
			AirComixServerTool.UpdateUPNP(options.Port);
			return this.Start(options.Port);
		}

		public string PinNumber
		{
			get
			{
				return options.PinNumber;
			}
		}

		public string DashedPinNumber
		{
			get
			{
				var p = options.PinNumber;
				// Assumes the ten-digit PIN from CreatePinNumber: "1234567890" becomes
				// "123-456-7890".
				return string.Format("{0}-{1}-{2}", p.Substring(0, 3), p.Substring(3, 3), p.Substring(6, 4));
			}
		}

		public int Port
		{
			get
			{
				return options.Port;
			}
			set
			{
				options.Port = value;
				options.Save();
			}
		}

		public string Password
		{
			get
			{
				return options.Password == null ? string.Empty : options.Password;
			}
			set
			{
				options.Password = value;
				options.Save();
			}
		}

		public bool AllowDownload
		{
			get
			{
				return options.AllowDownload;
			}
			set
			{
                // Clears the cached welcome text, which embeds this flag.
                welcomeMessage = null;
				options.AllowDownload = value;
				options.Save();
			}
		}

		public List<string> SharedFolders
		{
			get
			{
				return options.SharedFolders;
			}
		}

		public void AddSharedFolder(string path){
			rootNameList = null;
			options.AddSharedFolder(path);
			options.Save();
		}

		public void RemoveSharedFolder(string path){
			rootNameList = null;
			options.RemoveSharedFolder(path);
			options.Save();
		}
    }
}
