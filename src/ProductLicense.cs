/// <summary>
/// System.ComponentModel.License holding a key, name and quantity set once in the constructor.
/// Dispose does nothing, since only those values are held.
/// </summary>
internal class ProductLicense : System.ComponentModel.License
{
	private string _licenseKey;
	private int _quantity;
	private string _name;

	public ProductLicense(string licenseKey, int quantity, string name)
	{
		_licenseKey = licenseKey;
		_quantity = quantity;
		_name = name;
	}

	public override string LicenseKey => _licenseKey;

	public string LicenseName => _name;

	public int Quantity => _quantity;

	public override void Dispose()
	{
	}
}
