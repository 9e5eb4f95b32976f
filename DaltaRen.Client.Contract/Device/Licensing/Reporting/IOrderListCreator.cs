using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DaltaRen.Client.Contract.Device.Licensing.Reporting
{
    /// <summary>
    /// The order list creator creates article placement report about the license demands in the device infos, including bom items (the projected article demands), existing license assignments (3rd party licenses) and generated license assignments.
    /// This is part of the optional licensing reporting, it aims to create order lists between logistic departments (R&D - direct partners).
    /// </summary>
    public interface IOrderListCreator
    {
        /// <summary>
        /// Creates the order list.
        /// </summary>
        /// <param name="deviceLicenseDemandInfos">The device license demand infos.</param>
        /// <param name="culture">The culture for the article names.</param>
        /// <param name="outputStream">The output stream.</param>
        void CreateOrderList(ICollection<IDeviceLicenseDemandInfo> deviceLicenseDemandInfos, CultureInfo culture, Stream outputStream);
    }
}
