namespace RalveDor.Models
{
    /// <summary>
    /// One turret of turrets.json. The field names are the file's keys; a missing key reads as 0.
    /// </summary>
    public class TurretConfig
    {
        /// <summary>
        /// A TorretiaTurret.TurretType name, matched without regard to case.
        /// </summary>
        public string type;
        public float range;
        public float minimumRange;
        public float fireInterval;
        public float damage;
        public float bluntDamage;
        public float pierceDamage;
        public float fireDamage;
        public float frostDamage;
        public float lightningDamage;
        public float poisonDamage;
        public float spiritDamage;
        public float damageRadius;

        public float rangedDamage;
        public float rangedBluntDamage;
        public float rangedPierceDamage;
        public float rangedFireDamage;
        public float rangedFrostDamage;
        public float rangedLightningDamage;
        public float rangedPoisonDamage;
        public float rangedSpiritDamage;
    }
}
