namespace CRMSPSHelper.Properties
{
}
