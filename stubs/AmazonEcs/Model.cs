// Stand-in for the Amazon ECS query library's model classes (Amazon.ECS.Model), which are not in
// the repo, apart from one part of ItemAttributes in src/Amazon/ECS/Model. Only the
// members UserLogin/Scotsman.cs and that part use; they read the ItemSearch XML reply.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Amazon.ECS.Model
{
	public class ItemSearchRequest
	{
		public string Brand;
		public string Keywords;
		public string SearchIndex;
		public List<string> ResponseGroup = new List<string>();
	}

	[XmlRoot("ItemSearchResponse")]
	public class ItemSearchResponse
	{
		[XmlElement("Items")] public List<Items> Items = new List<Items>();
	}

	public class Items
	{
		[XmlElement("Item")] public List<Item> Item = new List<Item>();
	}

	public class Item
	{
		public ItemAttributes ItemAttributes;
		public EditorialReviews EditorialReviews;
		public Image LargeImage;

		public bool IsSetLargeImage()
		{
			return LargeImage != null;
		}
	}

	public class EditorialReviews
	{
		[XmlElement("EditorialReview")] public List<EditorialReview> EditorialReview;
	}

	public class EditorialReview
	{
		public string Content;
	}

	public class Image
	{
		public string URL;
	}

	public class DecimalWithUnits
	{
		[XmlAttribute] public string Units;
		[XmlText] public decimal Value;
	}

	public class StringWithUnits
	{
		[XmlAttribute] public string Units;
		[XmlText] public string Value;
	}

	public class PackageDimensions
	{
		public DecimalWithUnits Height;
		public DecimalWithUnits Length;
		public DecimalWithUnits Weight;
		public DecimalWithUnits Width;
	}

	/// <summary>
	/// The rest of ItemAttributes: the fields behind the properties of its part in src/Amazon/ECS/Model, and
	/// the members Scotsman.cs reads.
	/// </summary>
	public partial class ItemAttributes
	{
		[XmlElement("MPN")] public string MPN;
		[XmlElement("PackageDimensions")] public PackageDimensions PackageDimensions;

		private List<string> educationalFocusField, ethnicityField, featureField, formatField, formFactorField,
			gemTypeSetElementField, genderField;
		private string ESRBAgeRatingField, externalDisplaySupportDescriptionField, fabricTypeField, faxNumberField,
			filmColorTypeField, flavorNameField, floppyDiskDriveDescriptionField, gemTypeField, genreField,
			GLProductGroupField, golfClubFlexField, golfClubLoftField, graphicsCardInterfaceField,
			graphicsDescriptionField, guitarAttributeField, guitarBridgeSystemField, guitarPickThicknessField,
			guitarPickupConfigurationField, handOrientationField, hardDiskInterfaceField, hardwarePlatformField,
			hazardousMaterialTypeField, hoursOfOperationField;
		private StringWithUnits firstIssueLeadTimeField;
		private DecimalWithUnits graphicsMemorySizeField, hardDiskSizeField;
		private decimal? hardDiskCountField;
		private bool? hasAutoFocusField, hasBurstModeField, hasInCameraEditingField, hasRedEyeReductionField,
			hasSelfTimerField, hasTripodMountField, hasVideoOutField, hasViewfinderField;
	}
}
