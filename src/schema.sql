-- Tables the library reads: the languages of CMN.Language and the history of CMN.HistoryRecord.
CREATE TABLE IF NOT EXISTS languages (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  code VARCHAR(10) NOT NULL,
  name VARCHAR(100) NOT NULL
);

INSERT IGNORE INTO languages (id, code, name) VALUES
  (1, 'en', 'English'),
  (2, 'de', 'German'),
  (3, 'sl', 'Slovenian');

CREATE TABLE IF NOT EXISTS history (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  obj_id INT UNSIGNED NOT NULL,
  obj_type INT UNSIGNED NOT NULL,
  obj_value VARCHAR(255) NULL,
  userrecord INT UNSIGNED NOT NULL DEFAULT 0,
  ref_value INT NOT NULL DEFAULT 0,
  daterecord DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);
