using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

using Swaf;
using Swaf.BizObj;

namespace Swaf.Compression
{
	/// <summary>
	/// Provides a mechanism to compress all or particular fields in the
	/// BizObject stream. See the bizObjs.xml to see how to use it.
	/// </summary>
    [Serializable]
	public class CompressionBizObjDecorator : GenericDecorator, IBizObjDecorator
    {
        // --- C'tor ---

        /// <summary>
        /// Can be passed 'true' or 'false'. If it is 'false', the decorator
		/// is set so that it is not in effect, and so will be a pass through.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        /// <param name="otherInfo"></param>
		public CompressionBizObjDecorator(string name, string val,
            object otherInfo)
            : base(name, val, otherInfo)
		{
            // The base constructor receives otherInfo too, but this decorator needs it to be the
            // field it decorates so that method fields can be recognised below.
            IBizObjField field = otherInfo as IBizObjField;
            // The assert only runs in debug builds; in a release build a null field fails later at
            // the BizType check with a NullReferenceException.
            Debug.Assert (field != null);
            
            // Validate decorator value as boolean.
            string mess ;
            try {
                // Only "true" or "false" in any letter case parses; any other text throws a
                // FormatException, which is rewrapped below.
                IsActive = Convert.ToBoolean (m_val);
            }
            catch (Exception ex) {
                mess = string.Format ("Invalid value '{0}' " +
                    "specified for compression bizobj field decorator.  " +
                    "Valid values include 'true' or 'false'", val);
                // The parse failure is kept as the inner exception, so the cause stays visible.
                throw new CompressionException (mess, ex );
            }

            // The decorator is not applied to method fields.
			if (field.BizType == BizFieldType.Method)
			{
				// This runs after the parse, so a method field stays inactive even when "true" was
				// given, but its value is still validated.
				IsActive = false ;
			}
		}
        
        // --- Attributes (IBizObjDecorator implementation) ---

        /// <summary>Decorator can be turned on/off.</summary>
        public bool IsActive
        {
            get { return _isActive ; }
            set { _isActive = value ; }
        }
        private bool _isActive = false ;

        /// <summary>Handle to compression functionality.</summary>
        public ICompressionManager CompressionMgr
        {
            get
            {
                // The manager is looked up on every access, not cached. If the entry is missing or
                // of another type this yields null, and put or get then fail while active.
                return Swaf.Application.currentApp.appData["sysObjs-Compression"]
                     as ICompressionManager;
            }
        }

        /// <summary>ONLY TRUE for dummy decorator objs.</summary>
        public override bool IsStandin {
            get { return true ; }
        }

        // --- Methods (IBizObjDecorator) ---
        
        /// <summary>
        /// Methods to assist in compressing objec being "put" into a field.
        /// </summary>
        /// <param name="parent">The object being decorated. </param>
        /// <param name="field">Field val is being put into.</param>
        /// <param name="val">The val being put into the field.</param>
        /// <param name="extraInfo">Extra info.</param>
        /// <param name="shouldBeFieldType">This is not used.</param>
        public void put(IBizObj parent, IBizObjField field, ref object val,
            object extraInfo, ref bool shouldBeFieldType)
        {
            // Nothing to do for null values or when inactive.
            if (  val == null || !IsActive ) return ;

            // When active, need to serialize and compress val.
            shouldBeFieldType = false ;
            // The whole object graph of val is serialized, so it must be serializable or Serialize
            // throws.
            using( MemoryStream stream = new MemoryStream() ) {
                BinaryFormatter bf = new BinaryFormatter() ;
                bf.Serialize(stream, val) ;

                // Reset stream so it is ready for compression manager.
                stream.Position = 0 ;
                // Compress reads from the current position, so the stream has to be rewound first.
                // The compressed result replaces val, and get later reads it back as a string.
                val = CompressionMgr.Compress(stream);
            }
        }

        /// <summary>
        /// Decompresses and deserializes the value being fetched from the field.
        /// </summary>
        /// <param name="parent">The object being decorated. Not used.</param>
        /// <param name="field">Field val is being put into. Not used.</param>
        /// <param name="val">The compressed val being put into the field.</param>
        /// <param name="extraInfo">Extra info. Not used.</param>
        /// <param name="shouldBeFieldType">The decoration needs to change val
		/// back to field type.</param>
        public void get(IBizObj parent, IBizObjField field, ref object val,
            object[] extraInfo, ref bool shouldBeFieldType )
        {
            // Nothing to do for null values or when inactive.
            if (  val == null || !IsActive ) return ;

            // Active, so need to decompress and decode value.
            shouldBeFieldType = true;
            
            // shouldBeFieldType is already true here, because the decoded value is converted back
            // to the field type.
            using( MemoryStream stream = new MemoryStream() ) {

                // Decompress the stored string into the stream.
                CompressionMgr.Decompress(val as string, stream ) ;

                // Decompress leaves the position at the end of what it wrote; without rewinding,
                // Deserialize would find no data.
                stream.Position = 0 ;
                BinaryFormatter bf = new BinaryFormatter() ;
                val = bf.Deserialize(stream) ;
            }
        }
		
        /// <summary>
        /// This stream does not support full xml in its logic.
        /// </summary>
        /// <returns>false always</returns>
        public bool doesUseFullXmlElement()
        {
            return false;
        }
    }
}
