/*
 * Holds fixed stat templates for seven ship types used by headless simulation. It exposes them as
 * a dictionary keyed by type, as a single lookup and as a printable summary. The static fields
 * feed all three. CreateByType puts each template into a new dictionary through Clone; Create
 * builds that dictionary and picks one type; FormatCatalogSummary prints each template as one
 * line.
 */
using System.Collections.Generic;
using TelreVia.Ship;

namespace TelreVia.Logic
{
    /// <summary>
    /// Catalogo statistiche navi per simulazione headless (mirror degli SO Settings_* del progetto).
    /// </summary>
    public static class HeadlessShipCatalog
    {
        /// <summary>
        /// Drone is the only template that sets restrictedForwardOnly, firstTurnMoveBonus,
        /// canEnterAsteroidField and moveLimitedStartzoneEnemies; fields not set in an initializer
        /// keep their default values.
        /// </summary>
        public static readonly ShipData Drone = new ShipData
        {
            shiphull = 1, shields = 1, attack = 2, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 1, verticalMovement = 1, obliqueMovement = 1,
            restrictedForwardOnly = true, firstTurnMoveBonus = 1, canEnterAsteroidField = true,
            moveLimitedStartzoneEnemies = true, internalValue = 1,
        };

        public static readonly ShipData Bomber = new ShipData
        {
            shiphull = 3, shields = 1, attack = 3, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 4, verticalMovement = 2, obliqueMovement = 4,
            internalValue = 7,
        };

        /// <summary>
        /// Cruiser and Destroyer mirror each other's movement, with 1 horizontal and 8 oblique here
        /// against 8 horizontal and 1 oblique for Destroyer.
        /// </summary>
        public static readonly ShipData Cruiser = new ShipData
        {
            shiphull = 2, shields = 1, attack = 3, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 1, verticalMovement = 1, obliqueMovement = 8,
            internalValue = 3,
        };

        public static readonly ShipData Destroyer = new ShipData
        {
            shiphull = 3, shields = 1, attack = 4, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 8, verticalMovement = 4, obliqueMovement = 1,
            internalValue = 3,
        };

        /// <summary>
        /// Warp is the only template that sets canJumpObstacles.
        /// </summary>
        public static readonly ShipData Warp = new ShipData
        {
            shiphull = 2, shields = 1, attack = 3, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 3, verticalMovement = 1, obliqueMovement = 3,
            canJumpObstacles = true, internalValue = 3,
        };

        /// <summary>
        /// Flagship and Mother are the only templates with shields 2, and Flagship has the highest
        /// attack, 5.
        /// </summary>
        public static readonly ShipData Flagship = new ShipData
        {
            shiphull = 2, shields = 2, attack = 5, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 4, verticalMovement = 2, obliqueMovement = 4,
            internalValue = 9,
        };

        /// <summary>
        /// Mother has verticalMovement 0 and an internalValue of 100, against 9 for the next
        /// highest, Flagship.
        /// </summary>
        public static readonly ShipData Mother = new ShipData
        {
            shiphull = 1, shields = 2, attack = 3, maxDefense = 5, maxAttack = 5,
            horizontalMovement = 1, verticalMovement = 0, obliqueMovement = 1,
            internalValue = 100,
        };

        /// <summary>
        /// A new dictionary is built on each call, so one caller adding or removing entries does
        /// not affect another caller's dictionary. The keys are exactly the seven template types.
        /// </summary>
        public static Dictionary<ShipType, ShipData> CreateByType()
        {
            return new Dictionary<ShipType, ShipData>
            {
                [ShipType.Drone] = Clone(Drone),
                [ShipType.Bomber] = Clone(Bomber),
                [ShipType.Cruiser] = Clone(Cruiser),
                [ShipType.Destroyer] = Clone(Destroyer),
                [ShipType.Warp] = Clone(Warp),
                [ShipType.Flagship] = Clone(Flagship),
                [ShipType.Mother] = Clone(Mother),
            };
        }

        /// <summary>
        /// Builds the whole dictionary for a single lookup; a type without a template, such as
        /// ShipType.None, returns default(ShipData).
        /// </summary>
        public static ShipData Create(ShipType type)
        {
            var map = CreateByType();
            return map.TryGetValue(type, out var data) ? Clone(data) : default;
        }

        /// <summary>Copia valore per evitare mutazioni su template condivisi.</summary>
        private static ShipData Clone(ShipData source) => source;

        /// <summary>
        /// Prints every template in a fixed order, one line each, and trims the trailing newline.
        /// </summary>
        public static string FormatCatalogSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Catalogo navi (HeadlessShipCatalog = Settings_*):");
            AppendShipLine(sb, "Drone", Drone);
            AppendShipLine(sb, "Bomber", Bomber);
            AppendShipLine(sb, "Cruiser", Cruiser);
            AppendShipLine(sb, "Destroyer", Destroyer);
            AppendShipLine(sb, "Warp", Warp);
            AppendShipLine(sb, "Flagship", Flagship);
            AppendShipLine(sb, "Mother", Mother);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Drone, for example, prints as "Drone: mov H1/V1/O1 scafo=1 scudi=1 atk=2 maxDef=5
        /// maxAtk=5 IV=1".
        /// </summary>
        private static void AppendShipLine(System.Text.StringBuilder sb, string name, ShipData d)
        {
            sb.AppendLine($"  {name}: mov H{d.horizontalMovement}/V{d.verticalMovement}/O{d.obliqueMovement} " +
                          $"scafo={d.shiphull} scudi={d.shields} atk={d.attack} " +
                          $"maxDef={d.maxDefense} maxAtk={d.maxAttack} IV={d.internalValue}");
        }
    }
}
