using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Amazon.ECS.Model
{
    /// <summary>
    /// Induvidual items within the responsegroups
    /// </summary>
    public partial class ItemAttributes
    {
        #region EducationalFocus

        [XmlElementAttribute(ElementName = "EducationalFocus")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> EducationalFocus
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null: it creates an empty list on first read. Even a
                // read-only call such as IsSetEducationalFocus therefore allocates the backing
                // list.
                if (this.educationalFocusField == null)
                    this.educationalFocusField = new List<string>();
                return this.educationalFocusField;
            }
            // Assigning null is allowed. The next read of the getter replaces it with a new empty
            // list.
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.educationalFocusField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithEducationalFocus(params string[] list)
        {
            // Items are appended to any list already present and are never replaced, and
            // duplicates are kept. Passing no arguments leaves the list unchanged. A null array
            // reference makes this loop throw.
            foreach (string item in list)
            {
                this.EducationalFocus.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetEducationalFocus()
        {
            // This reads through the getter, so it never throws on a null field. An empty list
            // counts as not set, the same as one that was never created.
            return (this.EducationalFocus.Count > 0);
        }
        #endregion
        #region Ethnicity

        [XmlElementAttribute(ElementName = "Ethnicity")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> Ethnicity
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // Same lazy creation as EducationalFocus: the getter never returns null.
                if (this.ethnicityField == null)
                    this.ethnicityField = new List<string>();
                return this.ethnicityField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.ethnicityField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithEthnicity(params string[] list)
        {
            // This appends to the list, keeps duplicates and throws on a null array.
            foreach (string item in list)
            {
                this.Ethnicity.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetEthnicity()
        {
            // An empty list counts as not set.
            return (this.Ethnicity.Count > 0);
        }
        #endregion
        #region ESRBAgeRating

        [XmlElementAttribute(ElementName = "ESRBAgeRating")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string ESRBAgeRating
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.ESRBAgeRatingField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.ESRBAgeRatingField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithESRBAgeRating(string ESRBAgeRating)
        {
            // This overwrites any previous value. Passing null clears it, so IsSetESRBAgeRating
            // returns false afterwards.
            this.ESRBAgeRatingField = ESRBAgeRating;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetESRBAgeRating()
        {
            // Any non-null string counts as set, including an empty one. Assigning null through
            // the property or the With method makes it unset again.
            return this.ESRBAgeRatingField != null;
        }
        #endregion
        #region ExternalDisplaySupportDescription

        [XmlElementAttribute(ElementName = "ExternalDisplaySupportDescription")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string ExternalDisplaySupportDescription
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.externalDisplaySupportDescriptionField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.externalDisplaySupportDescriptionField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithExternalDisplaySupportDescription(string externalDisplaySupportDescription)
        {
            this.externalDisplaySupportDescriptionField = externalDisplaySupportDescription;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetExternalDisplaySupportDescription()
        {
            // Any non-null string counts as set, including an empty one.
            return this.externalDisplaySupportDescriptionField != null;
        }
        #endregion
        #region FabricType

        [XmlElementAttribute(ElementName = "FabricType")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string FabricType
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.fabricTypeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.fabricTypeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFabricType(string fabricType)
        {
            this.fabricTypeField = fabricType;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFabricType()
        {
            return this.fabricTypeField != null;
        }
        #endregion
        #region FaxNumber

        [XmlElementAttribute(ElementName = "FaxNumber")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string FaxNumber
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.faxNumberField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.faxNumberField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFaxNumber(string faxNumber)
        {
            this.faxNumberField = faxNumber;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFaxNumber()
        {
            return this.faxNumberField != null;
        }
        #endregion
        #region Feature

        [XmlElementAttribute(ElementName = "Feature")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> Feature
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null, and reading it creates the backing list.
                if (this.featureField == null)
                    this.featureField = new List<string>();
                return this.featureField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.featureField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFeature(params string[] list)
        {
            // This appends to existing features rather than replacing them. A null array makes the
            // loop throw.
            foreach (string item in list)
            {
                this.Feature.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFeature()
        {
            // An empty list counts as not set.
            return (this.Feature.Count > 0);
        }
        #endregion
        #region FilmColorType

        [XmlElementAttribute(ElementName = "FilmColorType")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string FilmColorType
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.filmColorTypeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.filmColorTypeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFilmColorType(string filmColorType)
        {
            this.filmColorTypeField = filmColorType;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFilmColorType()
        {
            return this.filmColorTypeField != null;
        }
        #endregion
        #region FirstIssueLeadTime

        [XmlElementAttribute(ElementName = "FirstIssueLeadTime")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public StringWithUnits FirstIssueLeadTime
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.firstIssueLeadTimeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.firstIssueLeadTimeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFirstIssueLeadTime(StringWithUnits firstIssueLeadTime)
        {
            this.firstIssueLeadTimeField = firstIssueLeadTime;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFirstIssueLeadTime()
        {
            // Only the reference is checked. A StringWithUnits object whose own contents are empty
            // still counts as set.
            return !(this.firstIssueLeadTimeField == null);
        }
        #endregion
        #region FlavorName

        [XmlElementAttribute(ElementName = "FlavorName")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string FlavorName
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.flavorNameField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.flavorNameField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFlavorName(string flavorName)
        {
            this.flavorNameField = flavorName;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFlavorName()
        {
            return this.flavorNameField != null;
        }
        #endregion
        #region FloppyDiskDriveDescription

        [XmlElementAttribute(ElementName = "FloppyDiskDriveDescription")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string FloppyDiskDriveDescription
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.floppyDiskDriveDescriptionField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.floppyDiskDriveDescriptionField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFloppyDiskDriveDescription(string floppyDiskDriveDescription)
        {
            this.floppyDiskDriveDescriptionField = floppyDiskDriveDescription;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFloppyDiskDriveDescription()
        {
            return this.floppyDiskDriveDescriptionField != null;
        }
        #endregion
        #region Format

        [XmlElementAttribute(ElementName = "Format")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> Format
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null, and reading it creates the backing list.
                if (this.formatField == null)
                    this.formatField = new List<string>();
                return this.formatField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.formatField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFormat(params string[] list)
        {
            // This appends to the list and keeps duplicates. A null array makes the loop throw.
            foreach (string item in list)
            {
                this.Format.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFormat()
        {
            // An empty list counts as not set.
            return (this.Format.Count > 0);
        }
        #endregion
        #region FormFactor

        [XmlElementAttribute(ElementName = "FormFactor")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> FormFactor
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null, and reading it creates the backing list.
                if (this.formFactorField == null)
                    this.formFactorField = new List<string>();
                return this.formFactorField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.formFactorField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithFormFactor(params string[] list)
        {
            // This appends to the list and keeps duplicates. A null array makes the loop throw.
            foreach (string item in list)
            {
                this.FormFactor.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetFormFactor()
        {
            // An empty list counts as not set.
            return (this.FormFactor.Count > 0);
        }
        #endregion
        #region GemType

        [XmlElementAttribute(ElementName = "GemType")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GemType
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.gemTypeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.gemTypeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGemType(string gemType)
        {
            this.gemTypeField = gemType;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGemType()
        {
            return this.gemTypeField != null;
        }
        #endregion
        #region GemTypeSetElement

        [XmlElementAttribute(ElementName = "GemTypeSetElement")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> GemTypeSetElement
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null, and reading it creates the backing list.
                if (this.gemTypeSetElementField == null)
                    this.gemTypeSetElementField = new List<string>();
                return this.gemTypeSetElementField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.gemTypeSetElementField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGemTypeSetElement(params string[] list)
        {
            // This appends to the list and keeps duplicates. A null array makes the loop throw.
            foreach (string item in list)
            {
                this.GemTypeSetElement.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGemTypeSetElement()
        {
            // An empty list counts as not set.
            return (this.GemTypeSetElement.Count > 0);
        }
        #endregion
        #region Gender

        [XmlElementAttribute(ElementName = "Gender")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public List<string> Gender
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get
            {
                // The getter never returns null, and reading it creates the backing list.
                if (this.genderField == null)
                    this.genderField = new List<string>();
                return this.genderField;
            }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.genderField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGender(params string[] list)
        {
            // This appends to the list and keeps duplicates. A null array makes the loop throw.
            foreach (string item in list)
            {
                this.Gender.Add(item);
            }
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGender()
        {
            // An empty list counts as not set.
            return (this.Gender.Count > 0);
        }
        #endregion
        #region Genre

        [XmlElementAttribute(ElementName = "Genre")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string Genre
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.genreField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.genreField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGenre(string genre)
        {
            this.genreField = genre;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGenre()
        {
            // Any non-null string counts as set, including an empty one.
            return this.genreField != null;
        }
        #endregion
        #region GLProductGroup

        [XmlElementAttribute(ElementName = "GLProductGroup")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GLProductGroup
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.GLProductGroupField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.GLProductGroupField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGLProductGroup(string GLProductGroup)
        {
            this.GLProductGroupField = GLProductGroup;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGLProductGroup()
        {
            return this.GLProductGroupField != null;
        }
        #endregion
        #region GolfClubFlex

        [XmlElementAttribute(ElementName = "GolfClubFlex")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GolfClubFlex
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.golfClubFlexField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.golfClubFlexField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGolfClubFlex(string golfClubFlex)
        {
            this.golfClubFlexField = golfClubFlex;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGolfClubFlex()
        {
            return this.golfClubFlexField != null;
        }
        #endregion
        #region GolfClubLoft

        [XmlElementAttribute(ElementName = "GolfClubLoft")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GolfClubLoft
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.golfClubLoftField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.golfClubLoftField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGolfClubLoft(string golfClubLoft)
        {
            this.golfClubLoftField = golfClubLoft;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGolfClubLoft()
        {
            return this.golfClubLoftField != null;
        }
        #endregion
        #region GraphicsCardInterface

        [XmlElementAttribute(ElementName = "GraphicsCardInterface")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GraphicsCardInterface
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.graphicsCardInterfaceField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.graphicsCardInterfaceField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGraphicsCardInterface(string graphicsCardInterface)
        {
            this.graphicsCardInterfaceField = graphicsCardInterface;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGraphicsCardInterface()
        {
            return this.graphicsCardInterfaceField != null;
        }
        #endregion
        #region GraphicsDescription

        [XmlElementAttribute(ElementName = "GraphicsDescription")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GraphicsDescription
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.graphicsDescriptionField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.graphicsDescriptionField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGraphicsDescription(string graphicsDescription)
        {
            this.graphicsDescriptionField = graphicsDescription;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGraphicsDescription()
        {
            return this.graphicsDescriptionField != null;
        }
        #endregion
        #region GraphicsMemorySize

        [XmlElementAttribute(ElementName = "GraphicsMemorySize")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public DecimalWithUnits GraphicsMemorySize
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.graphicsMemorySizeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.graphicsMemorySizeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGraphicsMemorySize(DecimalWithUnits graphicsMemorySize)
        {
            this.graphicsMemorySizeField = graphicsMemorySize;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGraphicsMemorySize()
        {
            // Only the reference is checked, not the contents of the DecimalWithUnits object.
            return !(this.graphicsMemorySizeField == null);
        }
        #endregion
        #region GuitarAttribute

        [XmlElementAttribute(ElementName = "GuitarAttribute")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GuitarAttribute
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.guitarAttributeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.guitarAttributeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGuitarAttribute(string guitarAttribute)
        {
            this.guitarAttributeField = guitarAttribute;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGuitarAttribute()
        {
            return this.guitarAttributeField != null;
        }
        #endregion
        #region GuitarBridgeSystem

        [XmlElementAttribute(ElementName = "GuitarBridgeSystem")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GuitarBridgeSystem
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.guitarBridgeSystemField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.guitarBridgeSystemField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGuitarBridgeSystem(string guitarBridgeSystem)
        {
            this.guitarBridgeSystemField = guitarBridgeSystem;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGuitarBridgeSystem()
        {
            return this.guitarBridgeSystemField != null;
        }
        #endregion
        #region GuitarPickThickness

        [XmlElementAttribute(ElementName = "GuitarPickThickness")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GuitarPickThickness
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.guitarPickThicknessField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.guitarPickThicknessField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGuitarPickThickness(string guitarPickThickness)
        {
            this.guitarPickThicknessField = guitarPickThickness;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGuitarPickThickness()
        {
            return this.guitarPickThicknessField != null;
        }
        #endregion
        #region GuitarPickupConfiguration

        [XmlElementAttribute(ElementName = "GuitarPickupConfiguration")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string GuitarPickupConfiguration
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.guitarPickupConfigurationField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.guitarPickupConfigurationField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithGuitarPickupConfiguration(string guitarPickupConfiguration)
        {
            this.guitarPickupConfigurationField = guitarPickupConfiguration;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetGuitarPickupConfiguration()
        {
            return this.guitarPickupConfigurationField != null;
        }
        #endregion
        #region HandOrientation

        [XmlElementAttribute(ElementName = "HandOrientation")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string HandOrientation
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.handOrientationField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.handOrientationField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHandOrientation(string handOrientation)
        {
            this.handOrientationField = handOrientation;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHandOrientation()
        {
            return this.handOrientationField != null;
        }
        #endregion
        #region HardDiskCount

        [XmlElementAttribute(ElementName = "HardDiskCount")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public decimal HardDiskCount
        {
            // An unset value reads as 0, so the getter alone cannot tell an unset value from an
            // explicit 0. Use IsSetHardDiskCount to check.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hardDiskCountField ?? default(decimal); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hardDiskCountField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHardDiskCount(decimal hardDiskCount)
        {
            this.hardDiskCountField = hardDiskCount;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHardDiskCount()
        {
            // Presence is tracked separately from the value, so an explicit 0 still counts as set.
            return (this.hardDiskCountField != null);
        }
        #endregion
        #region HardDiskSize

        [XmlElementAttribute(ElementName = "HardDiskSize")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public DecimalWithUnits HardDiskSize
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hardDiskSizeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hardDiskSizeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHardDiskSize(DecimalWithUnits hardDiskSize)
        {
            this.hardDiskSizeField = hardDiskSize;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHardDiskSize()
        {
            // Only the reference is checked, not the contents of the DecimalWithUnits object.
            return !(this.hardDiskSizeField == null);
        }
        #endregion
        #region HardDiskInterface

        [XmlElementAttribute(ElementName = "HardDiskInterface")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string HardDiskInterface
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hardDiskInterfaceField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hardDiskInterfaceField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHardDiskInterface(string hardDiskInterface)
        {
            this.hardDiskInterfaceField = hardDiskInterface;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHardDiskInterface()
        {
            return this.hardDiskInterfaceField != null;
        }
        #endregion
        #region HardwarePlatform

        [XmlElementAttribute(ElementName = "HardwarePlatform")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string HardwarePlatform
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hardwarePlatformField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hardwarePlatformField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHardwarePlatform(string hardwarePlatform)
        {
            this.hardwarePlatformField = hardwarePlatform;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHardwarePlatform()
        {
            return this.hardwarePlatformField != null;
        }
        #endregion
        #region HasAutoFocus

        [XmlElementAttribute(ElementName = "HasAutoFocus")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasAutoFocus
        {
            // An unset flag reads as false here. Only IsSetHasAutoFocus can tell an unset flag
            // from an explicit false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasAutoFocusField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasAutoFocusField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasAutoFocus(bool hasAutoFocus)
        {
            this.hasAutoFocusField = hasAutoFocus;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasAutoFocus()
        {
            // Setting false through the property or WithHasAutoFocus still makes this return true.
            // Once assigned, the flag cannot be cleared through the public members shown.
            return (this.hasAutoFocusField != null);
        }
        #endregion
        #region HasBurstMode

        [XmlElementAttribute(ElementName = "HasBurstMode")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasBurstMode
        {
            // An unset flag reads as false. Use IsSetHasBurstMode to tell it from an explicit
            // false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasBurstModeField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasBurstModeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasBurstMode(bool hasBurstMode)
        {
            this.hasBurstModeField = hasBurstMode;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasBurstMode()
        {
            return (this.hasBurstModeField != null);
        }
        #endregion
        #region HasInCameraEditing

        [XmlElementAttribute(ElementName = "HasInCameraEditing")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasInCameraEditing
        {
            // An unset flag reads as false. Use IsSetHasInCameraEditing to tell it from an
            // explicit false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasInCameraEditingField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasInCameraEditingField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasInCameraEditing(bool hasInCameraEditing)
        {
            this.hasInCameraEditingField = hasInCameraEditing;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasInCameraEditing()
        {
            return (this.hasInCameraEditingField != null);
        }
        #endregion
        #region HasRedEyeReduction

        [XmlElementAttribute(ElementName = "HasRedEyeReduction")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasRedEyeReduction
        {
            // An unset flag reads as false. Use IsSetHasRedEyeReduction to tell it from an
            // explicit false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasRedEyeReductionField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasRedEyeReductionField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasRedEyeReduction(bool hasRedEyeReduction)
        {
            this.hasRedEyeReductionField = hasRedEyeReduction;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasRedEyeReduction()
        {
            return (this.hasRedEyeReductionField != null);
        }
        #endregion
        #region HasSelfTimer

        [XmlElementAttribute(ElementName = "HasSelfTimer")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasSelfTimer
        {
            // An unset flag reads as false. Use IsSetHasSelfTimer to tell it from an explicit
            // false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasSelfTimerField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasSelfTimerField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasSelfTimer(bool hasSelfTimer)
        {
            this.hasSelfTimerField = hasSelfTimer;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasSelfTimer()
        {
            return (this.hasSelfTimerField != null);
        }
        #endregion
        #region HasTripodMount

        [XmlElementAttribute(ElementName = "HasTripodMount")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasTripodMount
        {
            // An unset flag reads as false. Use IsSetHasTripodMount to tell it from an explicit
            // false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasTripodMountField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasTripodMountField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasTripodMount(bool hasTripodMount)
        {
            this.hasTripodMountField = hasTripodMount;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasTripodMount()
        {
            return (this.hasTripodMountField != null);
        }
        #endregion
        #region HasVideoOut

        [XmlElementAttribute(ElementName = "HasVideoOut")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasVideoOut
        {
            // An unset flag reads as false. Use IsSetHasVideoOut to tell it from an explicit
            // false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasVideoOutField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasVideoOutField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasVideoOut(bool hasVideoOut)
        {
            this.hasVideoOutField = hasVideoOut;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasVideoOut()
        {
            return (this.hasVideoOutField != null);
        }
        #endregion
        #region HasViewfinder

        [XmlElementAttribute(ElementName = "HasViewfinder")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public bool HasViewfinder
        {
            // An unset flag reads as false. Use IsSetHasViewfinder to tell it from an explicit
            // false.
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hasViewfinderField ?? default(bool); }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hasViewfinderField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHasViewfinder(bool hasViewfinder)
        {
            this.hasViewfinderField = hasViewfinder;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHasViewfinder()
        {
            return (this.hasViewfinderField != null);
        }
        #endregion
        #region HazardousMaterialType

        [XmlElementAttribute(ElementName = "HazardousMaterialType")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string HazardousMaterialType
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hazardousMaterialTypeField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hazardousMaterialTypeField = value; }
        }

        // Simpler, more readable accessor use to set and add properties in one statement.
        [System.Runtime.InteropServices.ComVisible(false)]
        public ItemAttributes WithHazardousMaterialType(string hazardousMaterialType)
        {
            this.hazardousMaterialTypeField = hazardousMaterialType;
            return this;
        }

        // Used by XML Serializer to determine whether to create a node in its output
        // for a given property.
        [System.Runtime.InteropServices.ComVisible(false)]
        public Boolean IsSetHazardousMaterialType()
        {
            return this.hazardousMaterialTypeField != null;
        }
        #endregion
        #region HoursOfOperation

        [XmlElementAttribute(ElementName = "HoursOfOperation")]
        [System.Runtime.InteropServices.ComVisible(false)]
        public string HoursOfOperation
        {
            [System.Runtime.InteropServices.ComVisible(false)]
            get { return this.hoursOfOperationField; }
            [System.Runtime.InteropServices.ComVisible(false)]
            set { this.hoursOfOperationField = value; }
        }
        #endregion
    }
}
