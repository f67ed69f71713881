/*
 * Stores a business object field's value in compressed form. On put, the value is
 * binary-serialized and handed to the application's compression manager. On get, the stored string
 * is decompressed and deserialized back. Null values and an inactive decorator pass through
 * unchanged, and blob fields are always left inactive.
 */
namespace Alronex.Compression
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;

    using Alronex;
    using Alronex.BizObj;
    using Alronex.Exceptions;
    using Alronex.Xml;
    
    [Serializable]
    public class CompressionBizObjDecorator : GenericDecorator, IBizObjDecorator
    {
        public bool IsActive
        {
            get { return _isActive; }
            set { _isActive = value; }
        }

        public ICompressionManager CompressionMgr
        {
            // Looked up from the application data on every access. The as-cast gives null if no
            // entry of that type is registered.
            get { return Alronex.Application.currentApp.appData[ "sysObjs-Compression" ] as ICompressionManager; }
        }

        public CompressionBizObjDecorator(string name, string val, object otherInfo) : base(name, val, otherInfo)
        {
            IBizObjField theField = otherInfo as IBizObjField;

            try
            {
                // Parses the inherited configured value. Convert.ToBoolean accepts 'true' or
                // 'false' in any case, and any other text is rethrown as a CompressionException
                // naming val.
                IsActive = System.Convert.ToBoolean( m_val );
            }
            catch ( Exception e )
            {
                throw new CompressionException ( String.Format ( "Invalid value '{0}' specified for compression bizobj field decorator.  Valid values include 'true' or 'false'" , val ), e);
            }

            // turn off the decorator for blob fields
            //
            if ( theField.BizType == BizFieldType.Blob )
            {
                IsActive = false;
            }

        }

        public void put ( IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType )
        {
            if ( val == null || IsActive == false )
                return;

            // Tells the caller that the value now held is the compressed form, not the field's own
            // type.
            shouldBeFieldType = false;

            using ( MemoryStream memStream = new MemoryStream() )
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize ( memStream, val );
                // Rewinds after serializing so the compressor reads from the first byte rather
                // than from the end of the stream.
                memStream.Position = 0;
                val = CompressionMgr.Compress(memStream);
            }

        }

        public void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType)
        {
            if ( val == null || IsActive == false )
                return;
            
            shouldBeFieldType = true;
            
            using ( MemoryStream memStream = new MemoryStream() )
            {
                // Expects the string produced by Compress; any other type reaches Decompress as
                // null through the as-cast.
                CompressionMgr.Decompress ( val as string, memStream );
                memStream.Position = 0;
                
                BinaryFormatter formatter = new BinaryFormatter();
                val = formatter.Deserialize ( memStream );
            }

        }

        public bool doesUseFullXmlElement()
        {
            return false;
        }
        
        override public bool IsStandin
		{
			get { return true; }		// this is a standin decorator
		}

        private bool _isActive;
    }
}
