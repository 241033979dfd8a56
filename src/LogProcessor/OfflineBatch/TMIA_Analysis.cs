/*
 * Plain property holders: one carries a Family string, the other Country and City strings, with no
 * checks or behavior beyond get and set.
 */
namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class TMIA_MalInfo
    {
        string strFamily;
        public string Family
        {
            get { return strFamily; }
            set { strFamily = value; }
        }
    }

    class TMIA_Location
    {
        string strCountry;
        string strCity;
        public string Country
        {
            get { return strCountry; }
            set { strCountry = value; }
        }

        public string City
        {
            get { return strCity; }
            set { strCity = value; }
        }
    }
}
