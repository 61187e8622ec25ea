/// <summary>
/// Older access to the licence, kept for LicenseControl: it hands out what LicenseManager holds
/// as the older licenseData struct. The check itself stays in LicenseManager.
/// </summary>
internal class LicenseSingleton
{
    static readonly LicenseSingleton instance = new LicenseSingleton();

    public static LicenseSingleton Instance
    {
        get { return instance; }
    }

    private LicenseSingleton()
    {
    }

    /// <summary>
    /// The current licence of LicenseManager; licenseType is 0 (none), 1 (demo) or 2 (standard).
    /// Without a licence file LicenseManager holds its default licence (company "n/a").
    /// </summary>
    public licenseData getLicenseData()
    {
        LicenseManager.LicenseData license = LicenseManager.Instance.License;
        licenseData data = new licenseData();
        data.valid = license.Valid;
        data.company = license.Company;
        data.contact = license.Contact;
        data.shortName = license.ShortName;
        data.licenseType = (int)license.Type;
        data.options = license.GetFeaturesUI();
        data.programID = license.ProgramID;
        data.date = license.Date;
        data.optionCollisionDetection = license.IsFeatureEnabled(LicenseManager.LicenseData.Feature.CollisionDetection);
        return data;
    }
}
