/// <summary>
/// Plain record of license fields; a default instance has valid and both option flags false.
/// </summary>
internal struct licenseData
{
    public bool valid;
    public string company;
    public string contact;
    public string shortName;
    public int licenseType;
    public string options;
    public string programID;
    public string date;
    public bool optionCollisionDetection;
    public bool optionSixAxis;
}
