/*
 * Entity Framework Core context for the Oracle side, built on CoreDbContext, that exposes entity
 * sets grouped by area: infrastructure, lookups, core, HRM, EHR, CIS, LIS, PIS, RIS and UAC. It
 * also implements IModelCacheKeyFactory. The key it builds combines the context's runtime type
 * with its Options_CurrentSchema value, so contexts that differ only in schema do not share one
 * cached model. Callers use the DbSet properties for queries and change tracking, and the base
 * class supplies the rest of the configuration.
 */
using Zennemex.Renvevio.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Renvevio.Core.AccessControl;

namespace Renvevio.Oracle
{

    /// <summary>
    /// The class acts both as the context and as the factory for its own model cache key. Create
    /// receives the context under evaluation as a parameter rather than reading this instance.
    /// </summary>
    public class OracleDbContext : CoreDbContext, IModelCacheKeyFactory
    {
        /// <summary>
        /// Passes no options, so any configuration this instance gets must come from CoreDbContext.
        /// </summary>
        public OracleDbContext() : base()
        {
        }

        /// <summary>
        /// Hands the options straight to CoreDbContext without changing them.
        /// </summary>
        public OracleDbContext(DbContextOptions options) : base(options)
        {
        }
        //infrastructure
        public DbSet<OracleAppSettings> AppSettings { get; set; }
        /// <summary>
        /// EF Core finds entity types from these DbSet&lt;T&gt; properties. By convention, unless
        /// configured otherwise, each table is named after its property rather than its type. For
        /// example, EmployeeTimekeeptime rows go to EmployeeTimekeeping.
        /// </summary>
        public DbSet<Counter> Counters { get; set; }
        //System Lookups
        public DbSet<SystemFeature> SystemFeatures { get; set; }
        public DbSet<Specialty> Specialties { get; set; }
        public DbSet<Options> Options { get; set; }
        public DbSet<Module> Modules { get; set; }
        public DbSet<GroupRolePermission> GroupRolePermissions { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Group> Groups { get; set; }
        public PatientStatus[] PatientStatuses { get; set; }
        //Core
        public DbSet<Attachment> Attachments { get; set; }
        public DbSet<Contact> Contacts { get; set; }
        public DbSet<Facility> Facilities { get; set; }
        public DbSet<Person> Persons { get; set; }
        public DbSet<NhConductList> NhConductLists { get; set; }
        //HRM
        public DbSet<EmployeePayroll> EmployeePayrolls { get; set; }
        public DbSet<EmployeeTimekeeptime> EmployeeTimekeeping { get; set; }
        public DbSet<Timekeepcredits> Timekeepcredits { get; set; }
        public DbSet<Taxable> Taxables { get; set; }
        public DbSet<EmployeeTaxable> EmployeeTaxables { get; set; }
        public DbSet<ActualPayPeriod> ActualPayPeriods { get; set; }
        public DbSet<SalaryType> SalaryTypes { get; set; }
        public DbSet<ActualPayrollException> ActualPayrollExceptions { get; set; }
        public DbSet<SalaryRateOrDecrement> SalaryRateOrDecrements { get; set; }
        public DbSet<EmployeeAllowance> EmployeeAllowances { get; set; }
        public DbSet<TimeException> TimeExceptions { get; set; }
        public DbSet<AllowanceTwo> AllowanceTwos { get; set; }
        public DbSet<NightPremium> NightPremia { get; set; }
        public DbSet<DayPremium> DayPremia { get; set; }
        public DbSet<DayType> DayTypes { get; set; }
        public DbSet<WorkScheduleShift> WorkScheduleShifts { get; set; }
        public DbSet<WorkScheduleShiftTimeDefinition> WorkScheduleShiftTimeDefinitions { get; set; }
        public DbSet<Employee> Employees { get; set; }
        public DbSet<Shift> Shifts { get; set; }
        public DbSet<ShiftType> ShiftTypes { get; set; }
        public DbSet<ShiftInfo> ShiftInfos { get; set; }
        public DbSet<ShiftTimeDefinition> ShiftTimeDefinitions { get; set; }
        public DbSet<WorkScheduleType> WorkScheduleTypes { get; set; }
        public DbSet<WorkSchedule> WorkSchedules { get; set; }
        public DbSet<EmployeeWorkSchedule> EmployeeWorkSchedules { get; set; }
        //EHR
        public DbSet<Documents> Documents { get; set; }
        public DbSet<Admission> Admissions { get; set; }
        public DbSet<AdmissionNote> AdmissionNotes { get; set; }
        public DbSet<AdmissionPayor> AdmissionPayors { get; set; }
        public DbSet<DischargeNote> DischargeNotes { get; set; }
        public DbSet<ObstetricalEvent> ObstetricalEvents { get; set; }
        public DbSet<Allergy> Allergies { get; set; }
        public DbSet<ClinicalCode> ClinicalCodes { get; set; }
        public DbSet<ClinicalOrder> ClinicalOrders { get; set; }
        public DbSet<ClinicalOrdersResult> ClinicalOrderResults { get; set; }
        public DbSet<Encounter> Encounters { get; set; }
        public DbSet<EncounterDiagnosis> EncounterDiagnoses { get; set; }
        public DbSet<EncounterMedicationHistory> EncounterMedicationHistories { get; set; }
        public DbSet<LaboratoryLookup> LaboratoryLookups { get; set; }
        public DbSet<NursingCareLevelScore> NursingCareLevelScores { get; set; }
        public DbSet<NursingCareLevelLookup> NursingCareLevelLookups { get; set; }
        public DbSet<NursingCarePlan> NursingCarePlans { get; set; }
        public DbSet<NursingNote> NursingNotes { get; set; }
        public DbSet<NursingNoteMedicationOrder> NursingNoteMedicationOrders { get; set; }
        public DbSet<NursingNoteNursingProcedure> NursingNoteNursingProcedures { get; set; }
        public DbSet<NursingNoteIntakeOutput> NursingNoteIntakeOutputs { get; set; }
        public DbSet<NursingNoteELNEvent> NursingNoteELNEvents { get; set; }
        public DbSet<NursingNoteLaboratoryOrder> NursingNoteLaboratoryOrders { get; set; }
        public DbSet<PrescriptionDetail> PrescriptionDetails { get; set; }
        public DbSet<PhysicianNote> PhysicianNotes { get; set; }
        public DbSet<IntakeOutput> IntakeOutputs { get; set; }
        public DbSet<ListOfValuesAccepted> ListOfValuesAccepted { get; set; }
        public DbSet<LaboratoryTemplateResultValue> LaboratoryTemplateResultValues { get; set; }
        //CIS
        public DbSet<Patient> Patients { get; set; }
        public DbSet<Preferences> Preferences { get; set; }
        public DbSet<PrescriptionClinicalPractise> PrescriptionClinicalPractises { get; set; }
        public DbSet<ProductGroup> ProductGroups { get; set; }
        /// <summary>
        /// Employee2 is a separate entity type from Employee, with its own set. Code that needs
        /// these rows must use OrderingEmployees, not Employees.
        /// </summary>
        public DbSet<Employee2> OrderingEmployees { get; set; }
        //LIS
        public DbSet<Laboratory> Laboratories { get; set; }
        public DbSet<LaboratoryClinicalSetting> LaboratoryClinicalSettings { get; set; }
        public DbSet<LaboratorySchedule> LaboratorySchedules { get; set; }
        public DbSet<LaboratoryTemplate> LaboratoryTemplates { get; set; }
        public DbSet<LaboratoryTemplateItem> LaboratoryTemplateItems { get; set; }
        //PIS
        public DbSet<Prescriber> Prescribers { get; set; }
        public DbSet<Supplier> Suppliers { get; set; }
        public DbSet<Drugs> Drugses { get; set; }
        public DbSet<DrugsForm> DrugsForms { get; set; }
        public DbSet<AdministeredDrug> AdministeredDrugs { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<Service> Services { get; set; }
        public DbSet<PhysicianNotesSoapItem> PhysicianNotesSoapItems { get; set; }
        //RIS
        public DbSet<Procedure2> Procedures { get; set; }
        public DbSet<ProcedureReport> ProcedureReports { get; set; }
        public DbSet<ProcedureReportFindingsItem> ProcedureReportFindingsItems { get; set; }
        public DbSet<ProcedureExecution> ProcedureExecutions { get; set; }
        //UAC
        public DbSet<AuditTrail> AuditTrails { get; set; }
        public DbSet<AuditTrailRow> AuditTrailRows { get; set; }
        public DbSet<Notification> Notifications { get; set; }
        public DbSet<Notify> Notifies { get; set; }
        public DbSet<UserAccount> UserAccounts { get; set; }
        //remaining
        public DbSet<ColumnResult> ColumnResults { get; set; }
        public DbSet<ClinicalCodesUsed> ClinicalCodesUsed { get; set; }
        public PatientWithAdmissionDto PatientWithAdmissions { get; set; }
        public PatientWithEncounterDto PatientWithEncounters { get; set; }

        /// <summary>
        /// EF Core uses this key to decide whether it can reuse an already built model. Anonymous
        /// objects compare equal when all their property values are equal. So two OracleDbContext
        /// instances whose schemas are equal share one model, and an instance with a different
        /// schema gets its own. For example, three contexts where two share a schema produce two
        /// cached models.
        /// </summary>
        object IModelCacheKeyFactory.Create(DbContext context)
        {
            return new {
                Type = context.GetType(),
                Schema = (context as OracleDbContext)?.Options_CurrentSchema
            };
        }
    }
}
