using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;



namespace Ixmemex
{
	/// <summary>
	/// ResWebRequest uses WebRequest to allow resources
	/// located in Windows PE Image files (EXE & DLL) to be
	/// retrieved via regular System.Http and/or System.File classes.
	/// 
	/// Links and Background Information:
	/// 
	/// http://support.microsoft.com/kb/313324/
	/// http://msdn2.microsoft.com/en-us/library/system.net.webrequest.aspx
	/// 
	/// Sample Application below allows testing of various functionality available when
	/// used with .NET 1.1 Framework 
	/// 
	///  
	/// CreateObject("MSXML2.XMLHTTP");
	/// xmlHttp.open("GET", "res://"serverxyddlname".dll/RC_FORMS/CreateRC.aspx", false); xmlHttp.send();
	/// frameExternalDoc.document.write(xmlHttp.responseText);
	/// 
	/// </summary>
	/// 
	class ResWebRequest : WebRequest
	{
		private Uri m_uri;

		public ResWebRequest(Uri uri) 
		{
			m_uri = uri;
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="LoadLibrary")]
		public static extern int LoadLibrary(string name);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="FindResource")]
		public static extern int FindResource(int module, string name, string type);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="LoadResource")]
		public static extern int LoadResource(int module, int resInfo);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="LockResource")]
		public static extern string LockResource(int resInfo); 

		/// <summary>
		/// This is the pointer form of LockResource, so the read can be bounded by SizeofResource.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="LockResource")]
		private static extern IntPtr LockResourcePtr(int resInfo);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="SizeofResource")]
		public static extern int SizeofResource(int module, int resInfo);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint="FreeLibrary")]
		public static extern bool FreeLibrary(int module);


		//Returns a Response object which can be used to fetch the response stream.
		//If this method is not overridden then all resource requests will be sent via the file system
		//as a normal File ReqestType.  Could cause massive confusion and angst.
		public override WebResponse GetResponse()
		{
		  string uri = m_uri.ToString();
	  
    
		// The match is case-sensitive. A URI without ".dll" skips the resource lookup and gets a
		// response with null data.
		if (uri.IndexOf(".dll") != -1)
		{
			//start parsing the URI
			//Length of All Sorts of Stuffs
			int DLLExtentIndex =  uri.IndexOf(".dll") + 5;
			int libNameIndex = resURI.Length;
			int libNameLength = DLLExtentIndex - libNameIndex - 1;

			int typeIndex = DLLExtentIndex;
			// If no "/" follows the type, the length comes out negative and Substring throws.
			int typeLength = uri.IndexOf("/", typeIndex) + 1 - typeIndex -1;
			
			int nameIndex = DLLExtentIndex + typeLength + 1;

			String libraryName = uri.Substring(resURI.Length, libNameLength);

			string name = uri.Substring(nameIndex);
		  string type = uri.Substring(typeIndex, typeLength);

			// An empty library or resource name falls through to the null-data response below.
			if ((libraryName.Length != 0)&&
				  (name.Length != 0))
				{
					int Lib = LoadLibrary(libraryName);
					// LoadLibrary returns zero when the module cannot be loaded.
					if (Lib == 0)
				  {
					throw new WebException("Unable to load library: " + libraryName + " From URI: " + uri);
					}
					else
					{
						// Every exit path from here on, including each throw, goes through the
						// FreeLibrary below.
						try
						{
						  int res = FindResource(Lib, name, type);
						  if (res == 0)
						  {
							 throw new WebException("Unable to find resource '" + name + "' of type '"+ type + "' in library: " + libraryName);
						  }
						  else
						  {
							 int hResData = LoadResource(Lib, res);
							 if (hResData == 0)
							 {
								throw new WebException("Unable to LoadResource " + name + " after finding it");
							 }
							 else
							 {
								byte[] data = null;
								IntPtr pData = LockResourcePtr(hResData);
								// The bytes are read as ANSI text of SizeofResource length and
								// re-encoded as ASCII, so bytes above 127 come back as '?'.
								if (pData != IntPtr.Zero)
									data=System.Text.Encoding.ASCII.GetBytes(Marshal.PtrToStringAnsi(pData, SizeofResource(Lib, res)).ToCharArray());
								if (data==null)
								{
								   throw new WebException("Unable to LockResource and retrieve data from " + name);
								}
								else
								{
							 
									//return a Resource WebResponse for a successful call
									return new ResWebResponse(data, m_uri);            
								}   
							 }
						  }
						}
						finally
						{
							// The data has already been copied into a managed array, so the
							// returned response does not need the module to stay loaded.
							FreeLibrary(Lib);
						}
				}
			}
	}
    
	//none of res:// returned from our DLL lodaing code so treat the source Uri as a
	//normal file request and return a valid response for it. (essentially bypassing
	//us for any file ops
	ResWebResponse response = new ResWebResponse(null, m_uri);
	return response;
}
    
		/// <summary>
		/// This field is static and read-only in practice; GetResponse uses its length as the
		/// library-name offset.
		/// </summary>
		private static string resURI = "res://";

		public override System.Uri RequestUri
		{
        
			get 
			{
				return m_uri;
			}
		}
    
		//Hardcode the Method String returned since we can only return 'get' requests anyway
		public override string Method
		{
			get
			{
			  return "GET";
			}
		}

	}//class ResWebRequest


}
