/*
 * Maps one belt's user profile from the belt-data reply and adds two computed values that are
 * never serialized.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace Telletro.NetworkApi.TelletroNew.Models
{
    public class BeltData
    {
        [JsonProperty("nickname")]
        public string Nickname { get; set; }
        [JsonProperty("weight")]
        public double Weight { get; set; }
        [JsonProperty("age")]
        public int Age { get; set; }
        [JsonProperty("maxHR")]
        public int MaxHR { get; set; }
        [JsonProperty("male")]
        public bool IsMale { get; set; }
        [JsonProperty("retrieved")]
        public string FetchDate { get; set; }
        [JsonProperty("rank")]
        public int Rank { get; set; }
        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("bodyFat")]
        public double BodyFat { get; set; }
        [JsonProperty("ethnicity")]
        public int Ethnicity { get; set; }
        [JsonProperty("config")]
        public UserTypeConfig Config { get; set; }
        /// <summary>
        /// A missing "isDemo" or "loanBelt" key is filled with the DefaultValue false.
        /// </summary>
        [JsonProperty("isDemo", DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue(false)]
        public bool IsDemo { get; set; }
        [JsonProperty(PropertyName ="loanBelt", DefaultValueHandling = DefaultValueHandling.Populate), DefaultValue(false)]
        public bool IsLoanBelt { get; set; }

        [JsonIgnore]
        public double SampleSaveFrequency { get => 1.0 / ((double?)Config?.HeartRate?.Sample ?? 10); }
        [JsonIgnore]
        public DateTime RetrievedUTC { get => Convert.ToDateTime(FetchDate); }
    }

    public class UserTypeHeartRateConfig
    {
        [JsonProperty("sample")]
        public double Sample { get; set; }
    }
}
