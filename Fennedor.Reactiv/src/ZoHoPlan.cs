using Newtonsoft.Json;

namespace Fennedor.Reactiv
{
    /// <summary>
    /// Class that holds ZOHO product name along with info from JSON object.
    /// </summary>
    public class ZoHoPlan
    {
        /// <summary>
        /// Name of product.
        /// </summary>
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Unique ID for product plan.
        /// </summary>
        [JsonProperty("subscription_id")]
        public string SubscriptionID { get; set; }

        /// <summary>
        /// Last billing date of the plan.
        /// </summary>
        [JsonProperty("last_billing_at")]
        public string LastBillingDate { get; set; }

        /// <summary>
        /// Next billing date of the plan.
        /// </summary>
        [JsonProperty("next_billing_at")]
        public string NextBillingDate { get; set; }

        /// <summary>
        /// Unique code to ID plan.
        /// </summary>
        [JsonProperty("plan_code")]
        public string PlanCode { get; set; }

        /// <summary>
        /// User's current subscription status to ZOHO.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// User friendly name of plan.
        /// </summary>
        [JsonProperty("plan_name")]
        public string Name { get; set; }

        /// <summary>
        /// User friendly description of plan.
        /// </summary>
        [JsonProperty("plan_description")]
        public string Description { get; set; }

        /// <summary>
        /// Price of product.
        /// </summary>
        [JsonProperty("price")]
        public string Price { get; set; }
        
        /// <summary>
        /// Number of days left in trial period.
        /// </summary>
        [JsonProperty("trial_remaining_days")]
        public string TrialDaysRemaining { get; set; }
    }
}
