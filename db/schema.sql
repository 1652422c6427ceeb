-- The adapter's databases on MariaDB, which stands in for SQL Server here: HealthCare (the
-- "HealthCare" connection) and HL7_Platform (the default connection), and the program's login.
CREATE DATABASE IF NOT EXISTS HealthCare CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS HL7_Platform CHARACTER SET utf8mb4;

CREATE USER IF NOT EXISTS 'ixvitra'@'localhost' IDENTIFIED BY 'ixvitra';
CREATE USER IF NOT EXISTS 'ixvitra'@'127.0.0.1' IDENTIFIED BY 'ixvitra';
GRANT ALL ON HealthCare.* TO 'ixvitra'@'localhost', 'ixvitra'@'127.0.0.1';
GRANT ALL ON HL7_Platform.* TO 'ixvitra'@'localhost', 'ixvitra'@'127.0.0.1';

USE HealthCare;

-- MFN: the department dictionary
CREATE TABLE IF NOT EXISTS his_unit (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  name VARCHAR(100),
  pym VARCHAR(50)
);

-- ADT^A01[B01], ADT^A02[B01]: inpatient stays
CREATE TABLE IF NOT EXISTS zhuyuan_original (
  patient_zyh VARCHAR(50), patient_id VARCHAR(50), RY_DATE VARCHAR(30), RY_UNIT VARCHAR(50),
  RY_BQ VARCHAR(50), RY_BED VARCHAR(50), CY_DATE VARCHAR(30), CY_UNIT VARCHAR(50), CY_BQ VARCHAR(50),
  age VARCHAR(20), patient_name VARCHAR(100), Sex VARCHAR(10), address VARCHAR(200),
  JG_DOCT_GH VARCHAR(50), SZ_DOCT_GH VARCHAR(50), Nurse_grade VARCHAR(50),
  ICD_CODE_RY1 VARCHAR(50), ICD_CODE_RY2 VARCHAR(50), ICD_CODE_RY3 VARCHAR(50), ICD_CODE_RY4 VARCHAR(50),
  ICD_CODE_CY1 VARCHAR(50), ICD_CODE_CY2 VARCHAR(50), ICD_CODE_CY3 VARCHAR(50), ICD_CODE_CY4 VARCHAR(50),
  CY_Kind VARCHAR(50),
  INDEX (patient_zyh)
);

-- ADT^A01[B02]: inpatient prescriptions
CREATE TABLE IF NOT EXISTS zhuyuan_medical_order (
  id VARCHAR(50), medical_order_id VARCHAR(50), fee_date DATETIME, yfdm VARCHAR(50), yfmc VARCHAR(100),
  cflx VARCHAR(50), cfje VARCHAR(50), cfdzs VARCHAR(50), yjts VARCHAR(50), kdksdm VARCHAR(50), kdys VARCHAR(50),
  INDEX (id)
);

-- ADT^A01[B03]: inpatient charge details
CREATE TABLE IF NOT EXISTS original_data_zhuyuan (
  patient_zyh VARCHAR(50), patient_id VARCHAR(50), fee_date DATETIME, order_unit_id VARCHAR(50),
  order_doctor_id VARCHAR(50), exec_unit_id VARCHAR(50), exec_doctor_id VARCHAR(50), patient_unit_id VARCHAR(50),
  bed_doctor_id VARCHAR(50), bq_id VARCHAR(50), bed_id VARCHAR(50), fee_type_id VARCHAR(50), fee_type_name VARCHAR(100),
  item_id VARCHAR(50), item_name VARCHAR(100), item_quantity VARCHAR(50), price VARCHAR(50), fee VARCHAR(50),
  INDEX (patient_zyh)
);

-- ADT^A01[B04]: ward transfers
CREATE TABLE IF NOT EXISTS patient_trans (
  patient_zyh VARCHAR(50), patient_id VARCHAR(50), TRANS_DATE DATETIME, TRANS_UNIT VARCHAR(50), TRANS_BQ VARCHAR(50),
  TRANS_BED VARCHAR(50), zk_UNIT VARCHAR(50), zk_BQ VARCHAR(50), zk_BED VARCHAR(50),
  INDEX (patient_zyh)
);

-- ADT^A04[B01]: outpatient prescriptions
CREATE TABLE IF NOT EXISTS menzhen_medical_order (
  id VARCHAR(50), medical_order_id VARCHAR(50), fee_date DATETIME, yfdm VARCHAR(50), yfmc VARCHAR(100),
  cflx VARCHAR(50), cfje VARCHAR(50), sycfbz VARCHAR(50), yjts VARCHAR(50), kdksdm VARCHAR(50), kdys VARCHAR(50),
  INDEX (id)
);

-- ADT^A04[B02]: outpatient charges
CREATE TABLE IF NOT EXISTS original_data_menzhen (
  mz_id VARCHAR(50), patient_id VARCHAR(50), fee_date DATETIME, order_unit_id VARCHAR(50), order_doctor_id VARCHAR(50),
  exec_unit_id VARCHAR(50), exec_doctor_id VARCHAR(50), fee_type_id VARCHAR(50), fee_type_name VARCHAR(100),
  item_id VARCHAR(50), item_name VARCHAR(100), item_quantity VARCHAR(50), price VARCHAR(50), fee VARCHAR(50),
  INDEX (mz_id)
);

-- ADT^A04[B03]: registration fees
CREATE TABLE IF NOT EXISTS v_zhencha (
  VISITNO VARCHAR(50), fee_date DATETIME, unit_id VARCHAR(50), unit_name VARCHAR(100), doct_code VARCHAR(50),
  doct_name VARCHAR(100), item_id VARCHAR(50), item_name VARCHAR(100), item_quantity VARCHAR(50), fee VARCHAR(50),
  fee_kind VARCHAR(50),
  INDEX (VISITNO)
);

-- The data-platform handlers: each stored page, and the queued tasks
CREATE TABLE IF NOT EXISTS TaskResponse (
  TaskID VARCHAR(50), TaskType VARCHAR(50), `Status` INT, Content LONGTEXT, ErrNm INT,
  ResolvingMsg TEXT, ResolvingTime DATETIME, RemarkContent TEXT,
  INDEX (TaskID)
);

CREATE TABLE IF NOT EXISTS TaskMessage (
  TaskID VARCHAR(50) NOT NULL PRIMARY KEY, TaskType VARCHAR(50), Parameter1 VARCHAR(50), Parameter2 VARCHAR(50),
  Parameter3 VARCHAR(20), Reserve3 VARCHAR(20)
);

USE HL7_Platform;

-- The scan tasks that a discharge queues
CREATE TABLE IF NOT EXISTS HL7_Scan (
  ID VARCHAR(50) NOT NULL PRIMARY KEY, ChartNo VARCHAR(50), VisitNo VARCHAR(50), OtherNo1 VARCHAR(50),
  OtherNo2 VARCHAR(50), OtherNo3 VARCHAR(50), OtherName VARCHAR(100), TaskType VARCHAR(50), TaskStatus INT,
  UpdateUser VARCHAR(50), UpdateTime DATETIME, Reserve1 VARCHAR(100),
  INDEX (VisitNo)
);

-- One row per exchange with the HIS web service
CREATE TABLE IF NOT EXISTS HL7_SendMsgLog (
  LogID BIGINT AUTO_INCREMENT PRIMARY KEY, MsgID VARCHAR(50), MsgType VARCHAR(50), MsgHead TEXT, MsgBody TEXT,
  ReplyMsg LONGTEXT, SendTime DATETIME
);
