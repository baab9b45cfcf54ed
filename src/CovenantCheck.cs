/*
 * Evaluates one covenant of a set against supplied data item values and stores the outcome as a
 * COVENANTCHECK row. CalculateCheck loads the CovenantInSet named by IdCovenantInSet and its
 * Covenant. For a standard covenant it fills the expression's variables from dataItemValues and
 * evaluates it. It then compares EvaluatedValue with BoundaryValue through the operator loaded
 * from IdOperator, and sets Fulfils and FulfilsInFrequency to one of the status constants. Every
 * property setter raises mIsChanged, which Save reads to skip unchanged records; CalculateCheck
 * only changes properties, so Save must be called afterwards to persist the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OracleEvaluator;
using cz.belletix.db;
using cz.belletix.db.Mapping;
using cz.belletix.isor.BaseObjects;

namespace cz.belletix.isor.Covenants
{
    /// <summary>
    /// přepočet covenantu pro danou hodnotu <see cref="CovenantInSet"/>
    /// </summary>
    [TableAttribute("COVENANTCHECK", "IDCOVENANTCHECK")]
    public class CovenantCheck : baseObject
    {
        #region konstanty
        /// <summary>
        /// Status codes written to Fulfils and FulfilsInFrequency; CalculateCheck picks exactly one
        /// of them for Fulfils by a fixed priority order.
        /// </summary>
        public static string FULFILS_NOT_IN_FREQUENCY = "F";
        public static string FULFILS_NOT_AVAILABLE = "A";
        public static string FULFILS_YES = "Y";
        public static string FULFILS_NO = "N";
        public static string FULFILS_TEMPL_ERROR = "T";
        public static string FULFILS_MATH_ERROR = "M";
        public static string FULFILS_CURRENCIES = "C";
        public static string FULFILS_UNITS = "U";
        public static string FULFILS_ITEMVALUE = "I";
        #endregion

        #region properties
        private Int64? mIdCovenantSetCheck;
        [Column]
        public Int64? IdCovenantSetCheck
        {
            get
            {
                return mIdCovenantSetCheck;
            }
            set
            {
                // The flag is ORed, so once any property really changes the record stays dirty
                // until Save clears it. Assigning an equal value, including null to null, leaves
                // it unchanged.
                mIsChanged = mIsChanged || value != mIdCovenantSetCheck;
                mIdCovenantSetCheck = value;
            }
        }
        private Int64 mIdCovenantInSet;
        [Column]
        public Int64 IdCovenantInSet
        {
            get
            {
                return mIdCovenantInSet;
            }
            set
            {
                mIsChanged = mIsChanged || value != mIdCovenantInSet;
                mIdCovenantInSet = value;
            }
        }
        private Decimal? mEvaluatedValue;
        [Column]
        public Decimal? EvaluatedValue
        {
            get
            {
                return mEvaluatedValue;
            }
            set
            {
                mIsChanged = mIsChanged || value != mEvaluatedValue;
                mEvaluatedValue = value;
            }
        }
        private Decimal? mEvaluatedValueDiff;
        [Column]
        public Decimal? EvaluatedValueDiff
        {
            get
            {
                return mEvaluatedValueDiff;
            }
            set
            {
                mIsChanged = mIsChanged || value != mEvaluatedValueDiff;
                mEvaluatedValueDiff = value;
            }
        }
        private Int64? mIdOperator;
        [Column]
        public Int64? IdOperator
        {
            get
            {
                return mIdOperator;
            }
            set
            {
                mIsChanged = mIsChanged || value != mIdOperator;
                mIdOperator = value;
            }
        }
        private Decimal? mBoundaryValue;
        [Column]
        public Decimal? BoundaryValue
        {
            get
            {
                return mBoundaryValue;
            }
            set
            {
                mIsChanged = mIsChanged || value != mBoundaryValue;
                mBoundaryValue = value;
            }
        }
        /// <summary>
        /// CalculateCheck compares this with "Y" exactly; any other value, including null or
        /// lowercase "y", makes FulfilsInFrequency FULFILS_NOT_IN_FREQUENCY.
        /// </summary>
        private String mIncludeInCalculation;
        [Column]
        public String IncludeInCalculation
        {
            get
            {
                return mIncludeInCalculation;
            }
            set
            {
                mIsChanged = mIsChanged || value != mIncludeInCalculation;
                mIncludeInCalculation = value;
            }
        }

        private String mFulfils;
        [Column]
        public String Fulfils
        {
            get
            {
                return mFulfils;
            }
            set
            {
                mIsChanged = mIsChanged || value != mFulfils;
                mFulfils = value;
            }
        }

        private String mFulfilsInFrequency;
        [Column]
        public String FulfilsInFrequency
        {
            get
            {
                return mFulfilsInFrequency;
            }
            set
            {
                mIsChanged = mIsChanged || value != mFulfilsInFrequency;
                mFulfilsInFrequency = value;
            }
        }

        /// <summary>
        /// Only ever appended to by CalculateCheck, never cleared, so repeated calculations on one
        /// instance accumulate their traces in a single value.
        /// </summary>
        private String mCheckLog;
        [Column]
        public String CheckLog
        {
            get
            {
                return mCheckLog;
            }
            set
            {
                mIsChanged = mIsChanged || value != mCheckLog;
                mCheckLog = value;
            }
        }
        #endregion
        
        #region konstruktor
        public CovenantCheck(DBLib DBLib, string codeLanguage) :
            base(DBLib, codeLanguage)
        {
        }
        public CovenantCheck(DBLib DBLib, string codeLanguage, Int64 id)
            : base(DBLib, codeLanguage, id)
        {
        }
        #endregion

        #region Bazove funkce
        protected override void setMyEntity()
        {
            mEntity = "COVENANTCHECK";
        }

        public override bool Load(Int64 iD)
        {
            return base.Load(iD);
        }

        /// <summary>
        /// Returns 0 when nothing changed and saveAlways is false, the saved ID on success, and
        /// -1001 on any exception, with the exception kept in mLastError.
        /// </summary>
        public override Int64 Save(bool saveAlways, Int64 iDUser)
        {
            if (!mIsChanged && !saveAlways)
                return 0;
            bool transaction =DB.BeginTransaction();
            try
            {
                mID = base.Save(saveAlways, iDUser);
                // Commit and rollback happen only when BeginTransaction returned true; otherwise
                // this method leaves the open transaction alone.
                if (transaction)
                {
                    DB.CommitTransaction();
                }
                // The dirty flag is cleared only after a successful save, so a failed save leaves
                // the record dirty for a retry.
                mIsChanged = false;
                SetLog("Uložení CovenantCheck", iDUser, "", ID);
                return ID;
            }
            catch (Exception ex)
            {
                // A failure during rollback is swallowed so that the original exception is the one
                // stored in mLastError.
                try
                {
                    if (transaction)
                        DB.RollbackTransaction();
                }
                catch
                {

                }
                mLastError = ex;
                return -1001;
            }
        }
        #endregion
        #region Servisní funkce
        /// <summary>
        /// provede výpočet ocoenantu
        /// </summary>
        /// <param name="dataItemValues"></param>
        /// <param name="busYearStart"></param>
        /// <param name="dataEndDate"></param>
        public void CalculateCheck(Hashtable dataItemValues, DateTime busYearStart, DateTime dataEndDate)
        {
            // Each call starts a new "||" segment stamped with the current time, which separates
            // runs inside the accumulated log.
            mCheckLog += "|| CalculateCheck " + DateTime.Now.ToString();
            // 1) načti konkrétní definici COI
            CovenantInSet cis = new CovenantInSet(DB, CodeLanguage, IdCovenantInSet);
            // The covenant definition supplies IsStandard and Expression; the set entry supplies
            // currency, unit, scale and the frequency test.
            Covenant cov = new Covenant(DB, CodeLanguage, cis.IdCovenant);

            bool mathError = false;
            bool itemValueError = false;
            bool currencyError = false;
            bool unitError = false;

            baseList checkOperator;

            
            // porovnej měny
            // 1) v definici úkolu
            // 2) v zadaných datech UCR
            long covCurrency = -1;
            if (cis.IdCurrency != null)
            {
                covCurrency = (Int64)cis.IdCurrency;
                this.mCheckLog += " | covCurrency=" + covCurrency;
            }
            // jenom pokud je zadaná měna u definice covenantu tak kontroluj shodu
           
            
            // načti měrnou jednotku z definice
            string covUnit = "";
            if (cis.IdUnit != null)
            {
                Unit unit = new Unit(DB, CodeLanguage, (Int64)cis.IdUnit);
                covUnit = unit.Code;
                this.mCheckLog += " | covUnit=" + covUnit;
            }
            // načti měřítko z definice
            string covScale = "";
            if (cis.IdScale != null)
            {
                Scale scale= new Scale(DB, CodeLanguage, (Int64)cis.IdScale);
                covScale = scale.Code;
                this.mCheckLog += " | covScale=" + covScale;
            }
            // Standardní (matematický výraz)
            this.mCheckLog += " | cov.IsStandard=" + cov.IsStandard;
            // Only "Y" triggers evaluation. For any other value EvaluatedValue keeps whatever it
            // already held, and the comparison below runs on that value.
            if (cov.IsStandard == "Y")
            {
                // checkLine records the last step reached, so the catch can log where an exception
                // happened; for example "mathError! 7 ..." points at the cast of the
                // dataItemValues entry.
                string checkLine = "1";
                try
                {
                    // Standardní je evaluován pomocí OracleEvaluateru
                    this.mCheckLog += " | cov.Expression=" + cov.Expression;
                    Evaluator matEval = new Evaluator(cov.Expression);
                    ExpressionInfo expInfo = matEval.Analyze();
                    checkLine = "2";
                    // převede symboly z SymboleTable do Hashtable požadované jako seznam proměnných pro EvaluateExpression
                    Hashtable variables = new Hashtable();
                    IEnumerator variableEnumerator = expInfo.SymbolTable.Keys.GetEnumerator();
                    variableEnumerator.Reset();
                    checkLine = "3";
                    while (variableEnumerator.MoveNext())
                    {
                        // Symbols are stripped of "#" to match the keys of dataItemValues, while
                        // variables below stays keyed by the original symbol, which is what
                        // EvaluateExpression is given.
                        string variableCode = variableEnumerator.Current.ToString().Replace("#", "");
                        this.mCheckLog += " | itemCode=" + variableCode;
                        checkLine = "4";
                        // A missing variable whose name starts with VALUE (any case) sets
                        // itemValueError. It also falls into the else branch below and sets
                        // mathError, but itemValueError outranks it when Fulfils is chosen.
                        if (variableCode.ToUpper().StartsWith("VALUE") && !dataItemValues.Contains(variableCode))
                        {
                            itemValueError = true;
                            this.mCheckLog += " | itemValueError!";
                        }
                        checkLine = "5";


                        if (dataItemValues.ContainsKey(variableCode))
                        {
                            checkLine = "6";
                            DataItemValueInfo rec = (DataItemValueInfo)dataItemValues[variableCode];
                            checkLine = "7";

                            // Each value is multiplied by the integer value of its DataItemScale,
                            // so values supplied in different scales end up on one base and can be
                            // compared with a boundary scaled the same way.
                            variables[variableEnumerator.Current] = rec.ItemValue * (int)rec.Scale;
                            this.mCheckLog += " | " + rec.ItemValue + "*" + rec.Scale;
                            checkLine = "8";
                            // The currency is checked only when the definition has one. A mismatch
                            // is logged with the data item's currency and blocks evaluation.
                            if (covCurrency > 0 && rec.IdCurrency != covCurrency)
                            {
                                currencyError = true;
                                this.mCheckLog += " | badCurrencies!" + rec.IdCurrency;
                            }
                            checkLine = "9";
                        }
                        else
                        {
                            mathError = true;
                            this.mCheckLog += " | mathError! item not found";
                        }
                        
                    }
                    checkLine = "10";
                    // Evaluation runs only when no error flag is set. Otherwise EvaluatedValue
                    // keeps its previous value, but the flags still stop the comparison below.
                    if (!(currencyError || unitError || mathError || itemValueError))
                    {
                        // a vyhodnotí
                        object v = Evaluator.EvaluateExpression(expInfo.Root, variables);
                        this.mCheckLog += " | EvaluatedValue=" + v;
                        EvaluatedValue = Convert.ToDecimal(v);

                    }
                }
                catch (Exception ex)
                {
                    // Any exception in analysis, evaluation or Convert.ToDecimal is reported as a
                    // math error, with the step number from checkLine.
                    mathError = true;
                    this.mCheckLog += " | mathError! " + checkLine + " " + ex.Message;
                }
            }
            
            bool fulfilsYES = false;
            bool fulfilsNotAvailable = false;
            // The comparison runs only when no error flag is set; otherwise Fulfils is decided by
            // the error priority further down.
            if (!mathError && !itemValueError && !unitError && !currencyError)
            {
                /// vyhodnocuje se přez operator a BoundaryValue
                if ((EvaluatedValue != null) && (BoundaryValue != null) && (IdOperator != null))
                {
                    // musí jít o standardní covenant a covenant musí být spočítat
                    checkOperator = new baseList(DB, CodeLanguage, (Int64)IdOperator);
                    // Scale codes other than THOUSAND and MILLION, or no scale at all, leave the
                    // boundary unscaled.
                    int mul = 1;
                    if (covScale == "THOUSAND")
                        mul = (int)DataItemScale.SCALE_THOUSAND;
                    else if (covScale == "MILLION")
                        mul = (int)DataItemScale.SCALE_MILLION;
                    decimal bValue = (decimal)BoundaryValue * mul;
                    this.mCheckLog += " | EvaluatedValue=" + EvaluatedValue;
                    this.mCheckLog += " | BoundaryValue=" + bValue;
                    this.mCheckLog += " | Operator=" + checkOperator.Code;
                    // Example: EvaluatedValue 1.5, boundary 2, operator LESS gives fulfilsYES true
                    // and EvaluatedValueDiff 0.5. An unknown operator code leaves fulfilsYES false
                    // and yields FULFILS_NO.
                    switch (checkOperator.Code)
                    {
                        case "LESS":
                            fulfilsYES = ((decimal)EvaluatedValue < bValue);
                            break;
                        case "LESS_EQUAL":
                            fulfilsYES = ((decimal)EvaluatedValue <= bValue);
                            break;
                        case "EQUAL":
                            fulfilsYES = ((decimal)EvaluatedValue == bValue);
                            break;
                        case "NOT_EQUAL":
                            fulfilsYES = ((decimal)EvaluatedValue != bValue);
                            break;
                        case "GREATER_EQUAL":
                            fulfilsYES = ((decimal)EvaluatedValue >= bValue);
                            break;
                        case "GREATER":
                            fulfilsYES = ((decimal)EvaluatedValue > bValue);
                            break;
                        default:
                            fulfilsYES = false;
                            break;
                    }
                    // spočítej rozdíl hodnot
                    EvaluatedValueDiff = Math.Abs((decimal)EvaluatedValue - bValue);
                }
                else
                {
                    this.mCheckLog += " | unavail!EvaluatedValue:" + (EvaluatedValue != null) + ",BoundaryValue:" + (BoundaryValue != null) + ",IdOperator:" + (IdOperator != null);
                    fulfilsNotAvailable = true;
                    EvaluatedValueDiff = null;
                }
            }
            // skonci
            if (fulfilsNotAvailable)
                Fulfils = FULFILS_NOT_AVAILABLE;
            else
            if (itemValueError)
                Fulfils = FULFILS_ITEMVALUE;
            else
            if (mathError)
                Fulfils = FULFILS_MATH_ERROR;
            else
            if (unitError)
                Fulfils = FULFILS_UNITS;
            else
            if (currencyError)
                Fulfils = FULFILS_CURRENCIES;
            else
            if (fulfilsYES)
                Fulfils = FULFILS_YES;
            else
                Fulfils = FULFILS_NO;
            // The final status is logged before the frequency step, so the log shows both results
            // of this run.
            this.mCheckLog += " | Fulfils=" + Fulfils;
            // nastav frekventovanost
            // The frequency status copies Fulfils only when the check falls within the frequency
            // period and IncludeInCalculation is exactly "Y"; otherwise it is F.
            if (cis.IsInFrequency(busYearStart, dataEndDate, out _) && IncludeInCalculation == "Y")
                FulfilsInFrequency = Fulfils;
            else
                FulfilsInFrequency = FULFILS_NOT_IN_FREQUENCY;
            // This closes the trace for this run; the caller still has to call Save to persist
            // CheckLog and the status columns.
            this.mCheckLog += " | FulfilsInFrequency=" + FulfilsInFrequency;
        }
        #endregion

    }
}
