-- Sample domains, entity types and trait assignments for the example and the tests.
INSERT INTO DOMAIN VALUES ('XEIS'), ('HOSP');
INSERT INTO ENTITY_TYPE VALUES ('Person', 'HL7-RIM-V3-Entity'), ('Device', 'Equipment');
INSERT INTO TRAIT_ASSIGNMENT VALUES ('Person', 'Name'), ('Person', 'Employer'), ('Device', 'Name');
