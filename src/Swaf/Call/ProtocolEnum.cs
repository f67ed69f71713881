namespace Swaf.Call
{
	///<summary>The protocol used to make the remote reference call.</summary>
	public  enum ProtocolEnum
    {
		///<summary>The HTTP Get implementation has been tested for rule callability.</summary>
		HttpGet,
		///<summary>The HTTP Post implementation has been tested for rule callability.</summary>
		HttpPost,
		///<summary>The SOAP implementation has been tested for rule callability.</summary>
		HttpSoap
    }
}
