/*
 * Acuse repository where GetResult returns a new, empty Acuse and GetResults an empty list for
 * every parameter. The AcuseParameter case is matched but sets nothing. The data context is
 * created but not queried.
 */
using System.Collections.Generic;
using DigitalStorageRepository.Acuse;
using DSLCommon.CFDI;
using SQLStorage.Repository.SQLQM;
using DSLCommon;

namespace SQLStorage.Repository.Acuse
{
    public class AcuseCFDIRepository : DigitalStorageRepository.Acuse.AcuseCFDIRepository
    {
        private string jsonConfig;
        private DataContext _dataContext;
        public AcuseCFDIRepository()
		{
			jsonConfig = string.Empty;
            _dataContext = new DataContext();
		}

        public override DSLCommon.CFDI.Acuse GetResult<TParameter>(TParameter parametros)
        {
            DSLCommon.CFDI.Acuse Acu = new DSLCommon.CFDI.Acuse();
            string t = parametros.GetType().ToString();
            // Dispatch is by the parameter's runtime full type name, so a derived or differently
            // named parameter type reaches no case.
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Acuse.AcuseParameter":
                    break;
            }
            return Acu;
        }
        public override IEnumerable<DSLCommon.CFDI.Acuse> GetResults<TParameter>(TParameter parametros)
        {
            IEnumerable<DSLCommon.CFDI.Acuse> Acu = new List<DSLCommon.CFDI.Acuse>();
            string t = parametros.GetType().ToString();
            switch (t)
            {
                case "DigitalStorageRepository.Parameters.Acuse.AcuseParameter":
                    break;
            }
            return Acu;
        }
    }
}
