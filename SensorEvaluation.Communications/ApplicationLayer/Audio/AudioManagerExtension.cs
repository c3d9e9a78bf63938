namespace SensorEvaluation.Communications.ApplicationLayer.Audio
{
    using System;
    using System.Threading.Tasks;
    using SensorEvaluation.Common;
    using SensorEvaluation.Models.SensorHubModels;

    /// <summary>
    /// all extention methodes related to audio.
    /// </summary>
    public static class AudioManagerExtension
    {
        /// <summary>
        /// Default AudioBoardId.
        /// </summary>
        private const string DefaultAudioBoardId = "5";

        /// <summary>
        /// Sets gain mode for digital channel.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="microphonePos">microphone position.</param>
        /// <param name="value">value in db.</param>
        /// <returns>Task that ends once the hub has answered or the wait for its answer has ended.</returns>
        public static async Task SetDigitalGain(this ISensorHubManager shm, MicPosition microphonePos, double value)
        {
            // The hub takes digital gain in half-dB steps offset by 40. For example, 0 dB gives
            // 40, -20 dB gives 0 and 3.5 dB gives 47. The cast truncates toward zero, so 0.3 dB
            // gives 40.6, which becomes 40.
            int modeVal = (int)((value * 2) + 40);
            // The mode value is sent as "gain,position" text to the audio board.
            await shm.SetMode(DefaultAudioBoardId, "dgain", modeVal + "," + (int)microphonePos);
        }

        /// <summary>
        /// Sets the gain mode for analog channel.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="microphonePos">microphone position.</param>
        /// <param name="value">value in db.</param>
        /// <returns>Task that ends once the hub has answered or the wait for its answer has ended.</returns>
        public static async Task SetAnalogGain(this ISensorHubManager shm, MicPosition microphonePos, double value)
        {
            // Analog gain is sent as signed half-dB steps with no offset: 6 dB gives 12 and -3 dB
            // gives -6. Fractions truncate toward zero, so 1.2 dB gives 2.
            sbyte modeVal = (sbyte)(value * 2);
            await shm.SetMode(DefaultAudioBoardId, "again", modeVal + "," + (int)microphonePos);
        }

        /// <summary>
        /// Sets Mixer.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="channel">MicChannel.</param>
        /// <param name="pos">MicPosition.</param>
        /// <param name="value">value to be set.</param>
        /// <returns>Task that ends once the hub has answered or the wait for its answer has ended.</returns>
        public static async Task SetMixer(this ISensorHubManager shm, MicChannel channel, MicPosition pos, double value)
        {
            int modeVal = shm.DbToMixerValue(value);
            // The mode value is sent as "channel,position,coefficient".
            await shm.SetMode(DefaultAudioBoardId, "mix", (int)channel + "," + (int)pos + "," + modeVal);
        }

        /// <summary>
        /// Gets mixer values.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <returns>Task that ends once the hub has answered or the wait for its answer has ended.</returns>
        public static async Task GetMixerValues(this ISensorHubManager shm)
        {
            await shm.GetMode(DefaultAudioBoardId, "mixval");
        }

        /// <summary>
        /// converts value in db to mixer value.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="dbVal">value in db.</param>
        /// <returns>Converted mixer value.</returns>
        public static int DbToMixerValue(this ISensorHubManager shm, double dbVal)
        {
            // The mixer takes a coefficient with 20 fraction bits. 0 dB gives 1.0, which becomes
            // 2^20 = 1048576. -6 dB gives about 0.501, which rounds to 525533.
            double linearVal = Math.Pow(10, dbVal / 20);               // Target gain level as a numerical ratio between 0 (infinity attenuation) and 1 (unity gain).
            double coefficient = linearVal * Math.Pow(2, 20);           // Use 20 Q bits as base 2 numbers for the coefficient number.
            if (linearVal < 0)
            {
                coefficient = coefficient + Math.Pow(2, 24);     // Adding 2's complement factor for negative gain values, the result is a 24Q20 number.
            }

            // Math.Round sends exact halves to the even neighbour.
            return (int)Math.Round(coefficient);
        }

        /// <summary>
        /// converts mixer value to value in db.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="mixerVal">mixer val returned.</param>
        /// <returns>db value.</returns>
        public static double MixerToDbValue(this ISensorHubManager shm, double mixerVal)
        {
            double temp = mixerVal;

            // Values above 2^24 carry the two's complement offset of the 24Q20 format; removing it
            // restores the magnitude.
            if (mixerVal > Math.Pow(2, 24))
            {
                temp = mixerVal - Math.Pow(2, 24);
            }

            // Log10 of 0 is negative infinity, so a zero coefficient maps to a fixed -130 dB
            // floor.
            if (temp == 0)
            {
                return -130;
            }

            // This is the inverse of DbToMixerValue: 1048576 gives 0 dB and 524288 gives about
            // -6.02 dB.
            temp = Math.Log10(temp / Math.Pow(2, 20)) * 20;
            return temp;
        }

        /// <summary>
        /// converts value in db to analog gain value.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="dbVal">value in db.</param>
        /// <returns>Converted mixer value.</returns>
        public static sbyte DbToAnalogGainValue(this ISensorHubManager shm, double dbVal)
        {
            return (sbyte)(dbVal * 2);
        }

        /// <summary>
        /// converts negative mixer value to db value.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="gainVal">returned analog gain value.</param>
        /// <returns>db value.</returns>
        public static double AnalogGainToDbValue(this ISensorHubManager shm, sbyte gainVal)
        {
            // Dividing by 2.0 keeps odd steps at their half dB, so -7 gives -3.5.
            return gainVal / 2.0;
        }

        /// <summary>
        /// Converts dbvalue to digital gain value.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="dbVal">value in db.</param>
        /// <returns>Converted mixer value.</returns>
        public static int DbToDigitalGainValue(this ISensorHubManager shm, double dbVal)
        {
            return (int)((dbVal * 2) + 40);
        }

        /// <summary>
        /// converts a negative mixervalue to db value by equation ((modeval-40)/2).
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="gainVal">returned digital gain value.</param>
        /// <returns>value in db.</returns>
        public static double DigitalGainToDbValue(this ISensorHubManager shm, int gainVal)
        {
            // This undoes the digital encoding: 40 gives 0 dB and 47 gives 3.5 dB.
            return (gainVal - 40) / 2.0;
        }

        /// <summary>
        /// Used to convert a db value.
        /// </summary>
        /// <param name="shm">ISensorHubManager.</param>
        /// <param name="groupName">name.</param>
        /// <param name="dbVal">value in db.</param>
        /// <returns>decoded db value.</returns>
        public static double ConvertDbToRealdbValue(this ISensorHubManager shm, string groupName, double dbVal)
        {
            // Encoding and decoding again yields the dB the hardware actually applies after
            // rounding. GainAnalog 1.2 goes to 2 and back to 1.0 dB; GainDigital 0.3 goes to 40
            // and back to 0 dB.
            switch (groupName)
            {
                case "MixerLeft":
                case "MixerRight":
                    return shm.MixerToDbValue(shm.DbToMixerValue(dbVal));
                case "GainAnalog":
                    return shm.AnalogGainToDbValue(shm.DbToAnalogGainValue(dbVal));
                case "GainDigital":
                    return shm.DigitalGainToDbValue(shm.DbToDigitalGainValue(dbVal));
                default:
                    // An unknown group returns 0, which cannot be told apart from a real 0 dB.
                    Logger.info("Could not convert to RealDbValue");
                    return 0;
            }
        }
    }
}
