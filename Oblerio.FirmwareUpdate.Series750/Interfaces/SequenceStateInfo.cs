/*
 * A stage, with a percentage that is present only when the two-argument constructor is used;
 * HasPercentage tells the two apart.
 */
namespace Oblerio.FirmwareUpdate.Series750.Interfaces
{
    public class SequenceStateInfo
    {
        public SequenceStateInfo(SequenceState state)
        {
            this.State = state;
        }

        public SequenceStateInfo(SequenceState state, int percentage)
        {
            this.State = state;
            this.HasPercentage = true;
            this.Percentage = percentage;
        }

        public SequenceState State { get; private set; }
        public bool HasPercentage { get; private set; }
        public int Percentage { get; private set; }

        /// <summary>
        /// There is no separator between stage and percentage. For example, Updating with 40 gives
        /// "Updating40%", and without a percentage it gives "Updating". The percentage range is not
        /// checked.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{1}", this.State, HasPercentage ? string.Format("{0}%", Percentage): "");
        }
    }
}
